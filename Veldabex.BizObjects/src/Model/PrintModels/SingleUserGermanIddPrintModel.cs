/*
 * Holds one learner's address, contact details and a list of education time entries for a printed
 * continuing-education record. Every field is a plain string, so the code that fills the model
 * decides how dates and times are formatted.
 */
using System;
using System.Collections.Generic;

namespace Veldabex.BizObjects.Model.PrintModels
{
    /// <summary>
    /// Print model of one learner's continuing-education record (German IDD) for a year.
    /// </summary>
    [Serializable]
    public class SingleUserGermanIddPrintModel
    {
        [Serializable]
        public class EducationTimeItem
        {
            public string ItemTitle { get; set; }
            public string Date { get; set; }
            public string EducationTime { get; set; }
            public string EducationProvider { get; set; }
        }

        public string TemplateTitle { get; set; }
        public string UserName { get; set; }
        public string StreetAndNumber { get; set; }
        public string ZipCode { get; set; }
        public string Town { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
        /// <summary>
        /// Starts as an empty list, so a record without any education time has a list to loop over
        /// rather than null.
        /// </summary>
        public List<EducationTimeItem> EducationTimes { get; set; } = new List<EducationTimeItem>();
    }
}
