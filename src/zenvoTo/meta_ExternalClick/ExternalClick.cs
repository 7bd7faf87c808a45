/*
 * Carries one search's route, dates, passenger counts, cabin, site id, client address and user hit
 * to ExternalClickHelper's procedures; an unset ReturnDate keeps the DateTime default.
 */
using System;

namespace zenvoTo.meta_ExternalClick
{
    public class ExternalClick
    {
        public Char mode { get; set; }
        public int Id { get; set; }
        public string Origin { get; set; }
        public string Destination { get; set; }
        public DateTime DepartDate { get; set; }
        public DateTime ReturnDate { get; set; }
        public int Adt { get; set; }
        public int Chd { get; set; }
        public int Inf { get; set; }
        public string jType { get; set; }
        public string Class { get; set; }
        public string websiteId { get; set; }
        public string User_IPadress { get; set; }
        public string userhit { get; set; }
        public string gdsType { get; set; }
    }
}
