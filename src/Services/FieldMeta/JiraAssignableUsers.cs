/*
 * Exposes the users who can be assigned in the profile's Jira project as a list of value/label
 * pairs, fetched from the Jira REST API only when first read. Every list operation goes through
 * the LazyUsers property, which runs the paged fetch once and caches the result in lazyUsers. Add
 * and Clear skip that fetch when nothing is cached yet. Clone returns the same instance while
 * nothing has been loaded, and a copied List afterwards.
 */
using log4net;
using Newtonsoft.Json.Linq;
using synchronizer.Domain.Entity;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace synchronizer.Services.FieldMeta
{
    public class JiraAssignableUsers : IList<ValueWithLabel>, ICloneable
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(JiraAssignableUsers));

        /// <summary>
        /// Null until the first read or Add; once set, it is kept for the life of this instance.
        /// </summary>
        private IList<ValueWithLabel> lazyUsers;
        private readonly SyncProfile syncProfile;

        public JiraAssignableUsers(SyncProfile syncProfile)
        {
            this.syncProfile = syncProfile;
        }

        public int IndexOf(ValueWithLabel item)
        {
            return LazyUsers.IndexOf(item);
        }

        public void Insert(int index, ValueWithLabel item)
        {
            LazyUsers.Insert(index, item);
        }

        public void RemoveAt(int index)
        {
            LazyUsers.RemoveAt(index);
        }

        public ValueWithLabel this[int index]
        {
            get { return LazyUsers[index]; }
            set { LazyUsers[index] = value; }
        }

        public void Add(ValueWithLabel item)
        {
            // Seeding an empty list here means that adding before any read skips the Jira fetch
            // entirely, so the cached list then holds only the added items.
            lazyUsers = lazyUsers ?? new List<ValueWithLabel>();
            LazyUsers.Add(item);
        }

        public void Add(object ob)
        {
            // The untyped overload always throws; items can only be added through the
            // ValueWithLabel overload.
            throw new NotImplementedException("You should not add a user to this list!!!");
        }

        public void Clear()
        {
            // Clearing a list that was never loaded does nothing, so no fetch is triggered just to
            // empty it.
            if (lazyUsers != null)
            {
                LazyUsers.Clear();
            }
        }

        public bool Contains(ValueWithLabel item)
        {
            return LazyUsers.Contains(item);
        }

        public void CopyTo(ValueWithLabel[] array, int arrayIndex)
        {
            LazyUsers.CopyTo(array, arrayIndex);
        }

        public bool Remove(ValueWithLabel item)
        {
            return LazyUsers.Remove(item);
        }

        public int Count => LazyUsers.Count;
        public bool IsReadOnly => LazyUsers.IsReadOnly;

        IEnumerator<ValueWithLabel> IEnumerable<ValueWithLabel>.GetEnumerator()
        {
            return LazyUsers.GetEnumerator();
        }

        public IEnumerator GetEnumerator()
        {
            return LazyUsers.GetEnumerator();
        }

        private IList<ValueWithLabel> LazyUsers
        {
            // If AssignableUsers throws, the assignment never happens and lazyUsers stays null, so
            // the next access tries the fetch again.
            get { return lazyUsers ?? (lazyUsers = AssignableUsers()); }
        }

        private List<ValueWithLabel> AssignableUsers()
        {
            Log.Debug("Fetching AssignableUsers started");
            var t1 = (DateTime.Now.Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc))).TotalSeconds;
            var usersList = new List<ValueWithLabel>();

            // Makes at most five requests of 1000 users each, so at most 5000 users are read.
            // startAt is the number collected so far, so the second request starts at 1000. A page
            // shorter than 1000 ends the loop early.
            for (int i = 1; i <= 5; i++)
            {
                // The _ parameter carries the current tick count, which makes each request URL
                // distinct.
                var res = JsonService.GetJson(syncProfile.JiraUrl + "/rest/api/latest/" +
                                              $"user/assignable/search?project={syncProfile.JiraProject}&maxResults={1000}&startAt={usersList.Count}&_={DateTime.Now.Ticks}",
                    syncProfile.JiraUser, syncProfile.JiraPassword);
                foreach (var u in res)
                {
                    // The user identifier comes from accountId when OnDemandJira is set and from
                    // name otherwise; displayName becomes the label.
                    var user = syncProfile.OnDemandJira ? "accountId" : "name";
                    usersList.Add(new ValueWithLabel(u[user].Value<string>(), u["displayName"].Value<string>()));
                }

                if (res.Count < 1000)
                {
                    break;
                }

                if (i == 5)
                {
                    Log.WarnFormat(
                        "Max assignable users requests limit reached. Contact support@vendor.example with this log included.");
                }
            }

            // A null entry is added through an implicit conversion from string, then the whole
            // list is sorted using ValueWithLabel's own ordering.
            usersList.Add((string)null);
            usersList = usersList.OrderBy(v => v).ToList();
            var t2 = (DateTime.Now.Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc))).TotalSeconds;
            Log.Debug($"AssignableUsers end, took: {t2 - t1} s");
            return usersList;
        }

        public object Clone()
        {
            // Before loading, the instance itself is returned, so the clone is still lazy; after
            // loading, a new List holding the cached items is returned.
            if (lazyUsers == null)
            {
                return this;
            }

            return new List<ValueWithLabel>(this);
        }
    }
}
