/*
 * Works out which named holidays fall on a date, in a month or in a date range for one
 * FederalState. BOHolidays holds a list of HoliDay rules, each either a fixed day.month string or
 * a day offset from Easter Sunday, plus the states it applies to. For each date tested, the
 * lookups compute Easter Sunday of that year with GetEaster, ask every HoliDay for its date in
 * that year through GetDate, and compare both as short date strings before checking the state
 * list. GermanPublicHolidays builds a preset list of German holidays.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Data.SqlClient;
using Veldabex.Application;
using Veldabex.BizObjects;
using log4net;

namespace Veldabex.BizObjects
{
    public class BOHolidays
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(BOHolidays));
        /// <summary>
        /// Initialize stores the caller's list object itself rather than a copy, so later changes
        /// to that list are seen here.
        /// </summary>
        public List<HoliDay> holidays = new List<HoliDay>();
        
        public BOHolidays(List<HoliDay> liInitializer)
        {
            Initialize(liInitializer);
        }

        /// <summary>
        /// The public holidays of the German federal states.
        /// </summary>
        public static BOHolidays GermanPublicHolidays()
        {
            FederalState[] all = (FederalState[])Enum.GetValues(typeof(FederalState));
            // Fixed entries use day.month text, so "3.10" is day 3 of month 10; Easter-based
            // entries use a day offset, so -2 is two days before Easter Sunday and 50 is fifty
            // days after.
            return new BOHolidays(new List<HoliDay>
            {
                new HoliDay("Neujahr", "1.1", HolidayType.Fixed, all),
                new HoliDay("Heilige Drei Könige", "6.1", HolidayType.Fixed, new[] { FederalState.BadenWuerttemberg, FederalState.Bavaria, FederalState.SaxonyAnhalt }),
                new HoliDay("Internationaler Frauentag", "8.3", HolidayType.Fixed, new[] { FederalState.Berlin, FederalState.MecklenburgWesternPomerania }),
                new HoliDay("Karfreitag", -2, HolidayType.EasterBased, all),
                new HoliDay("Ostersonntag", 0, HolidayType.EasterBased, new[] { FederalState.Brandenburg }),
                new HoliDay("Ostermontag", 1, HolidayType.EasterBased, all),
                new HoliDay("Tag der Arbeit", "1.5", HolidayType.Fixed, all),
                new HoliDay("Christi Himmelfahrt", 39, HolidayType.EasterBased, all),
                new HoliDay("Pfingstsonntag", 49, HolidayType.EasterBased, new[] { FederalState.Brandenburg }),
                new HoliDay("Pfingstmontag", 50, HolidayType.EasterBased, all),
                new HoliDay("Fronleichnam", 60, HolidayType.EasterBased, new[] { FederalState.BadenWuerttemberg, FederalState.Bavaria, FederalState.Hesse, FederalState.NorthRhineWestphalia, FederalState.RhinelandPalatinate, FederalState.Saarland }),
                new HoliDay("Mariä Himmelfahrt", "15.8", HolidayType.Fixed, new[] { FederalState.Saarland }),
                new HoliDay("Weltkindertag", "20.9", HolidayType.Fixed, new[] { FederalState.Thuringia }),
                new HoliDay("Tag der Deutschen Einheit", "3.10", HolidayType.Fixed, all),
                new HoliDay("Reformationstag", "31.10", HolidayType.Fixed, new[] { FederalState.Brandenburg, FederalState.Bremen, FederalState.Hamburg, FederalState.MecklenburgWesternPomerania, FederalState.LowerSaxony, FederalState.Saxony, FederalState.SaxonyAnhalt, FederalState.SchleswigHolstein, FederalState.Thuringia }),
                new HoliDay("Allerheiligen", "1.11", HolidayType.Fixed, new[] { FederalState.BadenWuerttemberg, FederalState.Bavaria, FederalState.NorthRhineWestphalia, FederalState.RhinelandPalatinate, FederalState.Saarland }),
                new HoliDay("1. Weihnachtsfeiertag", "25.12", HolidayType.Fixed, all),
                new HoliDay("2. Weihnachtsfeiertag", "26.12", HolidayType.Fixed, all)
            });
        }

        /// <summary>
        /// Returns the name of the first listed holiday that falls on date and includes land; the
        /// time of day is ignored because only short date strings are compared.
        /// </summary>
        public string GetHoliday(DateTime date, FederalState land)
        {
            foreach (HoliDay holiday in holidays)
            {
                // GetEaster is recomputed for every holiday, and GetDate also overwrites that
                // HoliDay's Date property.
                if (date.ToShortDateString().Equals(holiday.GetDate(GetEaster(date.Year)).ToShortDateString()))
                {
                    foreach (FederalState fs in holiday.FederalStates)
                    {
                        if (land == fs)
                            return holiday.Holiday;
                    }
                }
            }
            return "";
        }

        public List<HoliDay> GetHolidaysForMonth(FederalState land, int year, int month)
        {
            // Steps through the month one day at a time, so each day from 1 to DaysInMonth is
            // tested against each holiday; an invalid year or month throws in the DateTime
            // constructor.
            DateTime from = new DateTime(year, month, 1);
            int daysInMonth = DateTime.DaysInMonth(year, month);
            List<HoliDay> retVal= new List<HoliDay>();
            for (int i = 1; i <= daysInMonth; i++)
            {
                foreach (HoliDay holiday in holidays)
                {
                    if (from.ToShortDateString().Equals(holiday.GetDate(GetEaster(from.Year)).ToShortDateString()))
                    {
                        foreach (FederalState fs in holiday.FederalStates)
                        {
                            if(land == fs)
                            {
                                // HoliDay defines no Equals, so this duplicate check compares
                                // references.
                                if(!retVal.Contains(holiday))
                                    retVal.Add(holiday);
                            }
                        }
                    }
                }
                from = from.AddDays(1);
            }
            return retVal;
        }

        public List<HoliDay> GetHolidaysForDateRange(FederalState land, DateTime dtStart, DateTime dtEnd)
        {
            List<HoliDay> retVal = new List<HoliDay>();
            // When dtEnd is not after dtStart, only dtStart is tested, and the first holiday that
            // matches and includes land is returned alone in the list.
            if (dtEnd <= dtStart)
            {
                foreach (HoliDay holiday in holidays)
                {
                    if (dtStart.ToShortDateString().Equals(holiday.GetDate(GetEaster(dtStart.Year)).ToShortDateString()))
                    {
                        foreach (FederalState fs in holiday.FederalStates)
                        {
                            if (land == fs)
                            {
                                if (!retVal.Contains(holiday))
                                    retVal.Add(holiday);
                                return retVal;
                            }
                        }
                    }
                }
            }
            // Reached only when the single-day test found nothing or the range is ordinary;
            // stepping past DateTime.MaxValue with AddDays would throw.
            if (dtStart == DateTime.MaxValue || dtStart == DateTime.MinValue || dtEnd == DateTime.MaxValue || dtEnd == DateTime.MinValue)
                return retVal;
            // Both ends are inclusive. After an empty single-day test, dtEnd before dtStart skips
            // this loop and dtEnd equal to dtStart repeats that test once.
            for(DateTime from = dtStart; from <= dtEnd; from = from.AddDays(1))
            {
                foreach (HoliDay holiday in holidays)
                {
                    if (from.ToShortDateString().Equals(holiday.GetDate(GetEaster(from.Year)).ToShortDateString()))
                    {
                        foreach (FederalState fs in holiday.FederalStates)
                        {
                            if (land == fs)
                            {
                                if (!retVal.Contains(holiday))
                                    retVal.Add(holiday);
                            }
                        }
                    }
                }
            }
            return retVal;
        }

        public bool IsHoliday(DateTime date, FederalState land)
        {
            // True exactly when GetHoliday returned a name of non-zero length.
            return GetHoliday(date, land).Length>0;
        }

        /// <summary>
        /// Computes Easter Sunday for year with integer arithmetic only; every division truncates,
        /// and each a - b * (a / b) form is a remainder.
        /// </summary>
        private DateTime GetEaster(int year)
        {
            int century;
            int n;
            int k, i, j;

            int onethousand = year / 100;
            int sevennteen = (year - 19 * (year / 19));
            k = (onethousand - 17) / 25;
            century = onethousand - onethousand / 4 - (onethousand - k) / 3 + 19 * (sevennteen) + 15;
            century = century - 30 * (century / 30);
            // century is 0 to 29 here: 29 always drops to 28, 28 drops to 27 only when sevennteen
            // is 11 or more, and smaller values stay unchanged.
            century = century - (century / 28) * (1 - (century / 28) * (29 / (century + 1)) * ((21 - (sevennteen)) / 11));
            n = year + year / 4 + century + 2 - onethousand + onethousand / 4;
            n = n - 7 * (n / 7);
            j = century - n;
            // k becomes the month: 3 while j is below 4, and 4 from j = 4 on, since j + 40 then
            // reaches 44.
            k = 3 + (j + 40) / 44;
            // i is the day: j = 3 gives month 3 and day 31, while j = 4 gives month 4 and 32 - 31,
            // so day 1.
            i = j + 28 - 31 * (k / 4);

            return new DateTime(year, k, i);
        }
        private void Initialize(List<HoliDay> listInit)
        {
            holidays = listInit;
        }
    }

    /// <summary>
    /// One holiday rule: a name, either a day.month string or an Easter offset, and its states;
    /// Date holds the result of the last GetDate call.
    /// </summary>
    public class HoliDay
    {
        private HolidayType holidayType;
        private string holiday;
        private DateTime date;
        /// <summary>
        /// Left null by the offset constructor, so a Fixed rule needs the string constructor,
        /// because GetDate splits this value.
        /// </summary>
        private string testDate;
        private int daysAdded;
        private FederalState[] federalStates;
        private bool englishDateFormat;

        public string Holiday
        {
            get { return holiday; }
            set { holiday = value; }
        }

        public DateTime Date
        {
            get { return date; }
        }

        public bool EnglishDateFormat
        {
            get { return englishDateFormat; }
        }

        public FederalState[] FederalStates
        {
            get { return federalStates; }
        }

        internal HoliDay(string holiday, string testDate, HolidayType type, FederalState[] federalStates)
        {
            // EnglishDateFormat is set whenever the current culture at construction is not de-DE;
            // GetDate does not use it.
            if (System.Globalization.CultureInfo.CurrentCulture.ToString().ToLower() != "de-de")
            {
                englishDateFormat = true;
            }
            this.holiday = holiday;
            this.testDate = testDate;
            daysAdded = 0;
            holidayType = type;
            this.federalStates = federalStates;
        }

        internal HoliDay(string holiday, int daysAdded, HolidayType type, FederalState[] federalStates)
        {
            if (System.Globalization.CultureInfo.CurrentCulture.ToString().ToLower() != "de-de")
            {
                englishDateFormat = true;
            }
            this.holiday = holiday;
            this.daysAdded = daysAdded;
            holidayType = type;
            this.federalStates = federalStates;
        }

        /// <summary>
        /// Fixed rules parse testDate as day, then month; other types add daysAdded to
        /// easterSunday. The result is rebuilt at midnight in easterSunday's year; a part that is
        /// not a number, or text without a dot, makes this throw.
        /// </summary>
        public DateTime GetDate(DateTime easterSunday)
        {
            if (holidayType != HolidayType.Fixed)
            {
                date = easterSunday.AddDays(daysAdded);
            }
            else
            {
                string[] parts = testDate.Split(new char[] { '.' });
                date = new DateTime(easterSunday.Year, int.Parse(parts[1]), int.Parse(parts[0]));
            }
            return new DateTime(easterSunday.Year, date.Month, date.Day);
        }

    }
}
