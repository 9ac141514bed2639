namespace synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Tfs.RichTextCaster
{
    /// <summary>
    /// Hands out the casters for rich-text (HTML) values on the TFS side.
    /// </summary>
    public class RichTextCasterFactory
    {
        private readonly TfsRichTextCaster tfsRichTextCaster = new TfsRichTextCaster();

        /// <summary>
        /// Work item comments are HTML, like Html fields, so they share the rich-text caster.
        /// </summary>
        public TfsCaster GetTfsCommentsRichTextCaster()
        {
            return tfsRichTextCaster;
        }

        public TfsCaster GetTfsHtmlFieldRichTextCaster()
        {
            return tfsRichTextCaster;
        }
    }
}
