/*
 * Decides which stored dates to drop under a retention policy. Dates are Int32 values in yyyymmdd
 * form, since the year is taken as date / 10000. DatesToRemove collects the dates to keep: the
 * most recent days, and the latest date inside each of the most recent months, quarters, semesters
 * and years. It then returns every input date that is not kept. The five counts must be set
 * through the properties before DatesToRemove is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MirrorManager
{
    public class PeriodsToRetain
    {
        private Int32 numberOfDays;
        private Int32 numberOfMonths;
        private Int32 numberOfQuarters;
        private Int32 numberOfSemesters;
        private Int32 numberOfYears;

        public Int32 NumberOfDays
        {
            get { return this.numberOfDays; }
            set { this.numberOfDays = value; }
        }

        public Int32 NumberOfMonths
        {
            get { return this.numberOfMonths; }
            set { this.numberOfMonths = value; }
        }

        public Int32 NumberOfQuarters
        {
            get { return this.numberOfQuarters; }
            set { this.numberOfQuarters = value; }
        }

        public Int32 NumberOfSemesters
        {
            get { return this.numberOfSemesters; }
            set { this.numberOfSemesters = value; }
        }

        public Int32 NumberOfYears
        {
            get { return this.numberOfYears; }
            set { this.numberOfYears = value; }
        }

        /// <summary>
        /// Returns the numberOfDays largest values. Duplicates in existingDays take separate slots,
        /// and a zero or negative count yields an empty list.
        /// </summary>
        private List<Int32> LastDays(Int32 numberOfDays, Int32[] existingDays)
        {
            var dates =
            (from date in existingDays
             select date).OrderByDescending(date => date).Take(numberOfDays);

            return dates.ToList();
        }

        /// <summary>
        /// Splits each year present into 12 / periodLengthInMonths periods, keeps the latest date
        /// found in each period, and returns the numberOfPeriods latest of those.
        /// </summary>
        private List<Int32> LastPeriods(Int32 numberOfPeriods, Int32 periodLengthInMonths, Int32[] existingDays)
        {
            List<Int32> matches = new List<int>();
            var yearOfEachDate =
            from date in existingDays
            select (date / 10000);

            var years = yearOfEachDate.Distinct();

            Int32 periodsInAYear = 12 / periodLengthInMonths;

            foreach (Int32 year in years)
            {
                for (Int32 counter = 1; counter <= periodsInAYear; counter++)
                {
                    // With periodLengthInMonths 3, year 2023 and counter 2: start = 20230000 +
                    // 4*100 + 1 = 20230401 and end = 20230000 + 6*100 + 31 = 20230631. Day 31
                    // bounds any day of the period's last month when compared as integers.
                    Int32 start = (year * 10000) + (((counter - 1) * periodLengthInMonths) + 1) * 100 + 1;
                    Int32 end = (year * 10000) + (counter * periodLengthInMonths) * 100 + 31;

                    var maximum =
                    (from date in existingDays
                     where date >= start && date <= end
                     select (Int32?)date).Max();

                    // Periods with no dates are skipped, so an empty quarter does not use up one
                    // of the numberOfPeriods slots.
                    if (maximum.HasValue)
                    {
                        matches.Add(maximum.Value);
                    }
                }
            }

            var unique = 
            (from date in matches
             select date).OrderByDescending(date => date).Take(numberOfPeriods);

            return unique.ToList();
        }  

        /// <summary>
        /// With all counts 1 and existing 20230115, 20230131 and 20230210, every rule keeps
        /// 20230210, so 20230115 and 20230131 are returned. Raising NumberOfMonths to 2 also keeps
        /// 20230131 as January's latest date. Empty input gives an empty list.
        /// </summary>
        public List<Int32> DatesToRemove(Int32[] existingDays)
        {
            List<Int32> datesToRetain = new List<int>();
            datesToRetain.AddRange(this.LastDays(this.numberOfDays, existingDays));
            datesToRetain.AddRange(this.LastPeriods(this.numberOfMonths, 1, existingDays));
            datesToRetain.AddRange(this.LastPeriods(this.numberOfQuarters, 3, existingDays));
            datesToRetain.AddRange(this.LastPeriods(this.numberOfSemesters , 6, existingDays));
            datesToRetain.AddRange(this.LastPeriods(this.numberOfYears, 12, existingDays));

            var distinct = (from date in datesToRetain
                            select date).Distinct();

            datesToRetain = distinct.ToList();

            // The result keeps the input order of first occurrences, and a date repeated in the
            // input appears once.
            var difference = from i in existingDays
                             where !datesToRetain.Contains(i)
                             select i;

            List<Int32> result = difference.Distinct().ToList();

            return result;
        }
    }
}
