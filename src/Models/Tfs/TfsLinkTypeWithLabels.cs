namespace synchronizer.Models.Tfs
{
    //TFS has multiple Link Types with different labels for both linked work items (stored as reference name)
    public struct TfsLinkTypeWithLabels
    {
        public string TfsLinkType { get; }
        public string LabelA { get; }
        public string LabelB { get; }

        /// <summary>
        /// LabelA and LabelB name the link as seen from each end. The struct cannot change after
        /// construction.
        /// </summary>
        public TfsLinkTypeWithLabels(string tfsLinkType,  string labelA, string labelB)
        {
            this.TfsLinkType = tfsLinkType;
            this.LabelA = labelA;
            this.LabelB = labelB;
        }
    }
}
