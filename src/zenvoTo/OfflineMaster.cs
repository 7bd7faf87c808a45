/*
 * Carries the criteria for offline fare and airline lookups: route, travel dates, airline,
 * passenger counts, cabin class, account and type codes. Every property can be null, and
 * OfflineMasterHelper copies selected ones into stored-procedure parameters.
 */
using System;

namespace zenvoTo
{
    public class OfflineMaster
    {

        public String Depart { get; set; }
        public String Destination { get; set; }
        public DateTime? DateFrom { get; set; }
        public DateTime? DateTo { get; set; }
        public String AirlineCode { get; set; }
        public int? AdtCount { get; set; }
        public int? ChdCount { get; set; }
        public int? InfCount { get; set; }
        public string CabinClassCode { get; set; }
        private string saAccountno;


        public String AccountNo
        {
            get;
            set;
        }

        public String jType
        {
            get;
            set;
        }

        public String Type
        {
            get;
            set;
        }
    }
}
