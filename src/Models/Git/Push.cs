/*
 * Describes a push by its id, its commits and its date.
 */
using System;
using System.Collections.Generic;

namespace synchronizer.Models.Git
{
    public class Push
    {
        private DateTime _date;
        public string PushId { get; set; }
        public DateTime Date
        {
            get { return _date; }
            // The date is stored in UTC; a Local or Unspecified value is converted from the
            // machine's local time zone.
            set { _date = value.ToUniversalTime(); }
        }
        public IEnumerable<Commit> Commits { get; set; }
    }
}
