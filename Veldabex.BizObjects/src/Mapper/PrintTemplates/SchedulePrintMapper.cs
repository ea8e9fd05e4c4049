/*
 * Builds the schedule print model for a training event: title, date range, location and trainers,
 * then one print day per active agenda day with a row per agenda entry. Each row holds the entry's
 * time span, topic, content, target, method and media, competence, course units and, for scorable
 * entries only, education time. For each day, the scorable durations are summed into a summary.
 * All durations are added to the day's start time to give its end time. Topic and content titles
 * come from dictionaries loaded on first use and kept for the mapper's lifetime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WELRODOR.Utils;
using WELRODOR.Utils.DateFormatting;
using Veldabex.BizObjects.Model.AdminTool;
using Veldabex.BizObjects.Model.AdminTool.ContentManagement;
using Veldabex.BizObjects.Model.PrintModels;
using Veldabex.Web.Model.AdminTool.ContentManagement;
using Veldabex.Web.UI;

namespace Veldabex.BizObjects.Mapper.PrintTemplates
{
    public class SchedulePrintMapper : IPrintMapper
    {
        private readonly AppUser _appUser;
        public string TemplateCodeName
        {
            get { return "TrainingEventSchedule"; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SchedulePrintMapper"/> class.
        /// </summary>
        /// <param name="appUser">The application user.</param>
        public SchedulePrintMapper(AppUser appUser)
        {
            _appUser = appUser;
        }

        /// <summary>
        /// The method is localized through a resource key suffix, while the media text is used as
        /// given. The "; " separator appears only when both are present.
        /// </summary>
        public string FormatMethodAndMedia(string method, string media)
        {
            string methodstr = string.IsNullOrEmpty(method) ? "" : _appUser.ResourceString(string.Format("AdminTool.Trainings.TrainingMethods.{0}", method));
            return string.Format("{0}{1}{2}", methodstr, (!string.IsNullOrEmpty(method) && !string.IsNullOrEmpty(media) ? "; " : string.Empty), media);
        }

        public string FormatDayNumber(int number)
        {
            string res = string.Format(" {0}:", number);
            return res;
        }

        /// <summary>
        /// Example: number 3 gives " 3: " followed by the shortest day name from the user's culture
        /// and the short date from the current thread culture.
        /// </summary>
        public string FormatDayText(int number, DateTime day)
        {
            string dateText = string.Format("{0} {1}", _appUser.CultureInfo.DateTimeFormat.GetShortestDayName(day.DayOfWeek), day.ToShortDateString());
            string res = string.Format(" {0}: {1}", number, dateText);
            return res;
        }

        /// <summary>
        /// The "hh\\:mm" format escapes the colon and shows only the hours component, so 9 h 5 min
        /// gives "09:05" and whole days in the span are not shown.
        /// </summary>
        public string FormatTime(TimeSpan startTime, TimeSpan endTime)
        {
            string res = string.Format("{0} - {1}", startTime.ToString("hh\\:mm"), endTime.ToString("hh\\:mm"));
            return res;
        }

        /// <summary>
        /// Returns null when the source is not a TrainingEventModel. Throws
        /// ArgumentOutOfRangeException when the start or end date is missing.
        /// </summary>
        public object Map<TSource>(TSource source)
        {
            var tempSource = source as TrainingEventModel;

            if (tempSource == null)
            {
                return null;
            }

            if (!tempSource.StartDate.HasValue)
            {
                throw new ArgumentOutOfRangeException("source", "The training event must have a start date specified");
            }
            if (!tempSource.EndDate.HasValue)
            {
                throw new ArgumentOutOfRangeException("source", "The training event must have an end date specified");
            }



            var res = new SchedulePrintModel();

            res.Title = string.IsNullOrEmpty(tempSource.TitleForLearners) ? tempSource.Title : tempSource.TitleForLearners;
            res.Tag = tempSource.Tag;
            // The date range uses the short date-time pattern of a Localization built from the
            // user's language and the mandator's resources.
            var localizer = new Veldabex.Web.UI.Localization(_appUser.LanguageId, _appUser.Mandator.ResourceString );
            res.Date = DateRangeFormatter.FormatDateRange(tempSource.StartDate, tempSource.EndDate, localizer.ShortDateTimeFormat);
            res.TrainingLocationTitle = string.IsNullOrEmpty(tempSource.TrainingLocationTitle) ? tempSource.Location : tempSource.TrainingLocationTitle;
            res.TrainersNames = tempSource.TrainersNames;

            //Map course details
            foreach (var day in tempSource.TrainingEventAgendas)
            {
                // Inactive days are skipped entirely. Numbering comes from the dictionary key, so
                // the remaining days keep their own numbers and dates, with gaps where days were
                // skipped.
                if (day.Value.IsActive)
                {
                    var dayLine = new SchedulePrintDay();
                    if (tempSource.StartDate.HasValue)
                    {
                        // The key is a zero-based day offset: key 2 prints as day 3, dated two
                        // days after the event start.
                        dayLine.DayNumber = FormatDayText(day.Key + 1, tempSource.StartDate.Value.AddDays(day.Key));
                    }
                    else
                    {
                        dayLine.DayNumber = FormatDayNumber(day.Key + 1);
                    }

                    int dayDuration = 0;
                    int dayETDuration = 0;
                    foreach (var entry in day.Value.Agenda.Values)
                    {
                        var agendaEntry = new SchedulePrintEntry();
                        agendaEntry.Time = FormatTime(entry.StartTime, entry.EndTime);
                        agendaEntry.Subject = GetTopic(entry, tempSource.TrainingTitleID);
                        agendaEntry.Content = this.GetContent(entry);
                        agendaEntry.LearningTarget = entry.Target;
                        agendaEntry.MethodAndMedia = FormatMethodAndMedia(entry.Method, entry.Media);
                        agendaEntry.Competency = entry.Competence;
                        // Course units are rounded to one decimal with Math.Round's default
                        // ties-to-even rule, so 2.25 prints as "2.2". A missing value leaves the
                        // cell empty.
                        agendaEntry.CU = entry.CourseUnits.HasValue ? Math.Round((double)entry.CourseUnits.Value, 1).ToString() : "";
                        agendaEntry.ET = entry.IsScorable ? CommonHelper.GetDurationString(entry.Duration, true) : string.Empty;

                        //Add entry
                        dayLine.AgendaEntries.Add(agendaEntry);
                        //calculate durations
                        dayETDuration += entry.IsScorable ? entry.Duration : 0;
                        dayDuration += entry.Duration;

                    }
                    dayLine.DaySummaryET = CommonHelper.GetDurationString(dayETDuration, true);
                    dayLine.DayEndTime = "";
                    if (day.Value.StartTime.HasValue)
                    {
                        // The end time is the day's start time plus the duration of all entries,
                        // scorable or not: 08:00 plus 450 minutes gives "15:30". The "hh" format
                        // drops whole days, so a sum past midnight wraps around. A day without a
                        // StartTime keeps an empty end time.
                        dayLine.DayEndTime = string.Format("{0} {1}", day.Value.StartTime.Value.Add(TimeSpan.FromMinutes(dayDuration)).ToString("hh\\:mm"), _appUser.ResourceString("TrainingEventSchedule.Clock"));
                    }

                    //Add the day to days containers
                    res.ScheduleDays.Add(dayLine);
                }
            }

            return res;
        }

        private Dictionary<Guid, string> _topics;
        /// <summary>
        /// Pause, welcome and farewell entries return their localized label. Entries without a
        /// TopicId return their free-text Topic. Other entries look up the title among the subjects
        /// of the trainingTitleID given on the first lookup, cached and reused afterwards. A
        /// TopicId not found there makes the indexer throw KeyNotFoundException.
        /// </summary>
        public string GetTopic(TrainingEventModel.TrainingEventAgendaEntry trainingEventAgendaEntry, Guid trainingTitleID)
        {
            if (trainingEventAgendaEntry.Type == TrainingEventModel.TrainingEventAgendaEntry.AgendaType.pause)
            {
                return _appUser.ResourceString("AdminTool.Inhalt.Trainings.TrainingAgenda.Pause");
            }
            if (trainingEventAgendaEntry.Type == TrainingEventModel.TrainingEventAgendaEntry.AgendaType.welcome)
            {
                return _appUser.ResourceString("AdminTool.Inhalt.Trainings.TrainingAgenda.Welcome");
            }
            if (trainingEventAgendaEntry.Type == TrainingEventModel.TrainingEventAgendaEntry.AgendaType.farewell)
            {
                return _appUser.ResourceString("AdminTool.Inhalt.Trainings.TrainingAgenda.Farewell");
            }
            if (!trainingEventAgendaEntry.TopicId.HasValue)
            {
                return trainingEventAgendaEntry.Topic;
            }
            
            if (_topics == null)
            {
                _topics = BOTraining.GetSubjectsByTrainingTitle(trainingTitleID, null).
                    ToDictionary<TrainingTitleRelation, Guid, string>(cKey => cKey.RelatedId, cValue => cValue.RelatedTitle);
            }

            return _topics[trainingEventAgendaEntry.TopicId.Value];
        }

        private Dictionary<Guid, string> _contents;

        /// <summary>
        /// Entries without a ContentId return their free text. Otherwise the title comes from a
        /// cached list: every mandator's contents when TrainingsMultiMandator is set, otherwise
        /// only the user's mandant's contents. A ContentId not in that list makes the indexer throw
        /// KeyNotFoundException.
        /// </summary>
        public string GetContent(TrainingEventModel.TrainingEventAgendaEntry trainingEventAgendaEntry)
        {
            if (!trainingEventAgendaEntry.ContentId.HasValue)
            {
                return trainingEventAgendaEntry.Content;
            }

            if (_contents == null)
            {
                Guid? mandatorIdFilter = _appUser.Mandator.TrainingsMultiMandator ? (Guid?)null : _appUser.MandantId;
                _contents = BOTrainingAgendaContent.SelectForAssignment(mandatorIdFilter, string.Empty).
                    ToDictionary<TrainingAgendaContentModel, Guid, string>(cKey => cKey.Id.Value, cValue => cValue.Title);
            }

            return _contents[trainingEventAgendaEntry.ContentId.Value];
        }

    }
}
