/*
 * Holds a committer's name and commit date; Commit reads both.
 */
using System;

namespace synchronizer.Models.Git
{
    public class Commiter
    {
        public string Name {get;set;}
        public DateTime Date {get;set;}
    }
}
