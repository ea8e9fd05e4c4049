/*
 * Turns a training event model into the localized text fields of the "TrainingEventDetail" print
 * model. Map checks the dates and walks the agenda days in order. For each day it builds a print
 * day with a numbered label and a time span, and it sums course units along the way. Helper
 * methods format day labels, time ranges, dates and contact blocks from the current user's
 * resource strings. GetContent and GetTopic read titles from dictionaries that are filled on first
 * use and kept for the life of the mapper instance.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using WELRODOR.Utils;
using WELRODOR.Utils.DateFormatting;
using Veldabex.BizObjects.Model.AdminTool.ContentManagement;
using Veldabex.BizObjects.Model.PrintModels;
using Veldabex.Web.Model.AdminTool.ContentManagement;

namespace Veldabex.BizObjects.Mapper.PrintTemplates
{
    public class ActivityDescriptionPrintMapper : IPrintMapper
    {
        private readonly AppUser _appUser;
        public string TemplateCodeName
        {
            get { return "TrainingEventDetail"; }
        }

        public ActivityDescriptionPrintMapper(AppUser appUser)
        {
            _appUser = appUser;
        }

        /// <summary>
        /// Puts the localized "day" word before the given text. TimeTemplate calls this with the
        /// literal "{0}", so the placeholder survives into the template.
        /// </summary>
        public string FormatDayNumber(string number)
        {
            return string.Format("{0} {1}", _appUser.ResourceString("TrainingEventDetail.Day"), number);
        }

        /// <summary>
        /// The day's StartTime, when set, replaces the time of day on startDate; otherwise the time
        /// carried by the caller's startDate is used. The end is the start plus dayDuration
        /// minutes. Example: counter 2, StartTime 08:30 and dayDuration 390 give "&lt;Day&gt; 2:
        /// 08:30 &lt;o'clock&gt;   &lt;until&gt;   15:00 &lt;o'clock&gt;". An inactive day ignores
        /// the times and yields "&lt;Day&gt; 2:   -".
        /// </summary>
        public string FormatTrainingTime(int counter, TrainingEventModel.TrainingEventAgendaDay day, DateTime startDate, int dayDuration)
        {
            if (day.StartTime.HasValue)
            {
                startDate = startDate.Date.Add(day.StartTime.Value);
            }
            return day.IsActive
                ? string.Format(TimeTemplate, counter, startDate.ToString("HH:mm"), startDate.AddMinutes(dayDuration).ToString("HH:mm"))
                : string.Format("{0}:   -", FormatDayNumber(counter.ToString()));
        }

        /// <summary>
        /// Dates use the "d" short format of the current culture. The range word appears only when
        /// both ends are present. A missing end leaves an empty slot, so the three-space separators
        /// remain.
        /// </summary>
        public string FormatDate(DateTime? startDate, DateTime? endDate)
        {
            string res = "{0}   {1}   {2}";

            return string.Format(res,
                startDate.HasValue ? startDate.Value.Date.ToString("d") : "",
                (startDate.HasValue && endDate.HasValue) ? _appUser.ResourceString("AdminTool.General.TimespanEnd") : "",
                endDate.HasValue ? endDate.Value.Date.ToString("d") : "");
        }

        /// <summary>
        /// Reads the "participants" column of the training title record. A title that cannot be
        /// found yields an empty string.
        /// </summary>
        public string GetParticipants(Guid trainingTitleID)
        {
            var trainingTitle = BizObjects.BOTraining.SelectTitle(trainingTitleID, null);

            if (trainingTitle == null)
            {
                return "";
            }
            return trainingTitle["participants"].ToString();
        }

        /// <summary>
        /// For a saved event, builds one block per contact person row: the name, then phone and
        /// e-mail with localized captions, then address and country. Each field is on its own line
        /// and is skipped when it is blank after trimming. Blocks are separated by an extra empty
        /// line. When the event has no Id, or no rows come back, the result falls back to the
        /// ContactPersons values joined with "; ".
        /// </summary>
        public string GetContactPersons(TrainingEventModel trainingEventModel)
        {
            string rtn = string.Empty;

            if (trainingEventModel.Id.HasValue)
            {
                DataTable users = BOTraining.GetContactPersons(trainingEventModel.Id.Value);
                foreach (DataRow user in users.Rows)
                {
                    if (!string.IsNullOrEmpty(rtn))
                    {
                        rtn += Environment.NewLine;
                    }
                    rtn += string.Format("{0}{1}", user["fullName"], Environment.NewLine);

                    if (!string.IsNullOrEmpty(user["phone"].ToString().Trim()))
                    {
                        rtn += string.Format("{0}: {1}{2}", _appUser.ResourceString("AdminTool.General.Caption.Phone"), user["phone"], Environment.NewLine);
                    }
                    if (!string.IsNullOrEmpty(user["email"].ToString().Trim()))
                    {
                        rtn += string.Format("{0}: {1}{2}", _appUser.ResourceString("AdminTool.General.Caption.User.Email"), user["email"], Environment.NewLine);
                    }
                    if (!string.IsNullOrEmpty(user["Address"].ToString().Trim()))
                    {
                        rtn += string.Format("{0}{1}", user["Address"], Environment.NewLine);
                    }
                    if (!string.IsNullOrEmpty(user["Country"].ToString().Trim()))
                    {
                        rtn += string.Format("{0}{1}", user["Country"], Environment.NewLine);
                    }
                }
            }

            if (!string.IsNullOrEmpty(rtn))
            {
                return rtn;
            }

            return string.Join("; ", trainingEventModel.ContactPersons.Values);
        }

        /// <summary>
        /// This is a two-stage format string. The first Format fills in the localized words and
        /// passes "{1}" and "{2}" through as arguments, which leaves {0}, {1} and {2} for
        /// FormatTrainingTime to fill. Because the result is used as a format string again, a
        /// resource text containing braces would make that second Format throw.
        /// </summary>
        public string TimeTemplate
        {
            get { return string.Format("{0}:   {1} {2}   {3}   {4} {5}", FormatDayNumber("{0}"), "{1}", _appUser.ResourceString("LearnerDesktop.ToggleControl.Text.OClock"),
                _appUser.ResourceString("AdminTool.General.TimespanEnd"), "{2}", _appUser.ResourceString("LearnerDesktop.ToggleControl.Text.OClock"));
            }
        }

        /// <summary>
        /// Returns null when the source is not a TrainingEventModel. Throws
        /// ArgumentOutOfRangeException when the start or end date is missing, so the later steps
        /// can read StartDate.Value.
        /// </summary>
        public object Map<TSource>(TSource source)
        {
            var trainingEventModel = source as TrainingEventModel;

            if (trainingEventModel == null) 
            {
                return null;
            }

            if (!trainingEventModel.StartDate.HasValue)
            {
                throw new ArgumentOutOfRangeException("source", "The training event must have a start date specified");
            }
            if (!trainingEventModel.EndDate.HasValue)
            {
                throw new ArgumentOutOfRangeException("source", "The training event must have an end date specified");
            }

            var trainingEventPrintModel = new TrainingEventPrintModel();

            trainingEventPrintModel.Title = string.IsNullOrEmpty(trainingEventModel.TitleForLearners) ? trainingEventModel.Title : trainingEventModel.TitleForLearners;
            trainingEventPrintModel.Tag = trainingEventModel.Tag;

            trainingEventPrintModel.Date = FormatDate(trainingEventModel.StartDate, trainingEventModel.EndDate);
            // Running total of course units over all entries of active days, rounded only at the
            // end.
            float CourseUnits = 0f;
            int counter = 1;
            // startDate and counter advance once per agenda day, active or not. Day N is therefore
            // numbered N and dated start plus N-1 days, following the order of the
            // TrainingEventAgendas values.
            DateTime startDate = trainingEventModel.StartDate.Value;
            foreach (TrainingEventModel.TrainingEventAgendaDay day in trainingEventModel.TrainingEventAgendas.Values)
            {
                // Counts entries within the day so that only the first entry carries the day
                // label. Later entries get an empty label and print as continuation rows.
                int id = 1;
                int dayDuration = 0;
                var agendaDay = new TrainingEventPrintModel.AgendaDay();

                if (day.IsActive)
                {
                    foreach (TrainingEventModel.TrainingEventAgendaEntry entry in day.Agenda.Values)
                    {
                        dayDuration += entry.Duration;
                        CourseUnits += entry.CourseUnits.HasValue ? entry.CourseUnits.Value : 0f;
                        var agendaItem = new TrainingEventPrintModel.AgendaItem();
                        agendaItem.Day = (id == 1 ? (FormatDayNumber(counter.ToString())) : "");
                        if (entry.Type == TrainingEventModel.TrainingEventAgendaEntry.AgendaType.pause)
                        {
                            agendaItem.Content = _appUser.ResourceString("AdminTool.Inhalt.Trainings.TrainingAgenda.Pause");
                        }
                        else if (entry.Type == TrainingEventModel.TrainingEventAgendaEntry.AgendaType.welcome)
                        {
                            agendaItem.Content = _appUser.ResourceString("AdminTool.Inhalt.Trainings.TrainingAgenda.Welcome");
                        }
                        else if (entry.Type == TrainingEventModel.TrainingEventAgendaEntry.AgendaType.farewell)
                        {
                            agendaItem.Content = _appUser.ResourceString("AdminTool.Inhalt.Trainings.TrainingAgenda.Farewell");
                        }
                        else
                        {
                            // Entries with a ContentId show the linked content's title; other
                            // entries show their free text.
                            agendaItem.Content = entry.ContentId.HasValue
                                ? GetContent(entry.ContentId.Value)
                                : entry.Content;
                        }
                        agendaItem.Target = entry.Target;
                        agendaItem.Topic = GetTopic(entry, trainingEventModel.TrainingTitleID);

                        agendaDay.AgendaItems.Add(agendaItem);
                        ++id;
                    }
                }

                // Must come after the entry loop because it needs the day's total duration.
                // Inactive days get zero duration and the "-" line.
                agendaDay.TrainingTime = FormatTrainingTime(counter, day, startDate, dayDuration);

                // An active day without entries still gets one row with only its day label, so it
                // appears in the printed agenda.
                if (agendaDay.AgendaItems.Count == 0 && day.IsActive)
                {
                    agendaDay.AgendaItems.Add(new TrainingEventPrintModel.AgendaItem()
                    {
                        Day = FormatDayNumber(counter.ToString()),
                        Content = "",
                        Target = ""
                    });
                }

                // The same AgendaDay object goes into DayTimes for every day but into AgendaDays
                // only for active days. The time overview therefore lists all days, and the agenda
                // lists only the active ones.
                trainingEventPrintModel.DayTimes.Add(agendaDay);
                if (day.IsActive)
                {
                    trainingEventPrintModel.AgendaDays.Add(agendaDay);
                }

                startDate = startDate.AddDays(1);
                ++counter;
            }

            trainingEventPrintModel.TrainingLocationTitle = string.IsNullOrEmpty(trainingEventModel.TrainingLocationTitle) ? trainingEventModel.Location : trainingEventModel.TrainingLocationTitle;
            trainingEventPrintModel.TrainersNames = trainingEventModel.TrainersNames;
            trainingEventPrintModel.Participants = GetParticipants(trainingEventModel.TrainingTitleID);

            if (trainingEventModel.LearningTypeId.HasValue)
            {
                // The learning type's "codekey" column forms the suffix of the resource key. When
                // no row is found, LearningType stays unset.
                DataRow r = BOItems.SelectLearningType(trainingEventModel.LearningTypeId.Value);
                if (r != null)
                {
                    trainingEventPrintModel.LearningType = _appUser.ResourceString(String.Format("AdminTool.General.Lists.LearningType.{0}", r["codekey"]));
                }
            }
            if (!string.IsNullOrEmpty(trainingEventModel.LearningContent))
            {
                trainingEventPrintModel.LearningContent = _appUser.ResourceString(String.Format("AdminTool.General.Lists.LearningContent.{0}", trainingEventModel.LearningContent));
            }
            trainingEventPrintModel.EducationTime = CommonHelper.GetDurationString(trainingEventModel.EducationTime, true);
            // Convert.ToInt32 rounds the float to the nearest integer, with ties going to the even
            // number, so 2.5 units print as "2" and 3.5 as "4".
            trainingEventPrintModel.CourseUnits = Convert.ToInt32(CourseUnits).ToString();

            trainingEventPrintModel.ContactPerson = GetContactPersons(trainingEventModel);
            trainingEventPrintModel.HintsForParticipants = trainingEventModel.HintsForParticipants;

            trainingEventPrintModel.ProtocolCreator = trainingEventModel.CreatedBy;
            

            return trainingEventPrintModel;
        }

        private Dictionary<Guid, string> _contents; 
        /// <summary>
        /// With TrainingsMultiMandator set, the filter is null and contents of every mandator are
        /// loaded; otherwise only the user's mandant is loaded. An Id missing from the list
        /// resolves to an empty string. Duplicate Ids make ToDictionary throw.
        /// </summary>
        private string GetContent(Guid id)
        {
            if (_contents == null)
            {
                Guid? mandatorIdFilter = _appUser.Mandator.TrainingsMultiMandator ? (Guid?) null : _appUser.MandantId;

                _contents = BOTrainingAgendaContent.SelectForAssignment(mandatorIdFilter, string.Empty)
                    .ToDictionary<TrainingAgendaContentModel, Guid, string>(cKey => cKey.Id.Value, cValue => cValue.Title);
            }

            return _contents != null && _contents.ContainsKey(id) ? _contents[id] : "";

        }

        private Dictionary<Guid, string> _topics;
        /// <summary>
        /// Pause, welcome and farewell entries return their localized label. Entries without a
        /// TopicId return their free-text Topic. Other entries look up the title among the subjects
        /// of the training title. That cache is built from the trainingTitleID of the first lookup
        /// and reused afterwards, so one instance serves one title. A TopicId not among the
        /// subjects makes the indexer throw KeyNotFoundException.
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
    }
}
