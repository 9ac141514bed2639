/*
 * Turns an HTML anchor element into wiki-style link markup. The constructor registers the instance
 * with the shared Converter under the tag "a". Convert renders the anchor's children as the link
 * text, then offers the href, that text and a quoted title to a fixed list of strategies. Each
 * strategy returns None when the anchor is not its kind, and the first Some in list order becomes
 * the result. The generic strategy at the end accepts every anchor, so a value is always found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using HtmlAgilityPack;
using LanguageExt;
using LanguageExt.UnsafeValueAccess;
using MarkupConverter;
using MarkupConverter.Converters;
using synchronizer.Tfs4jira2.Utils;

namespace synchronizer.MarkupConverter.Converters
{
    public class A : ConverterBase
    {
        public A(Converter converter) : base(converter)
        {
            converter.Register("a", this);
        }

        public override string Convert(HtmlNode node)
        {
            var name = TreatChildren(node);
            var href = node.GetAttributeValue("href", string.Empty);
            var title = ExtractTitle(node);
            // With no href or no rendered text there is nothing to link, so the plain text is
            // returned, possibly empty.
            if (string.IsNullOrEmpty(href) || string.IsNullOrEmpty(name)) return name;
            // Order matters: the specific strategies run before the catch-all, so for href
            // mailto:x the mail strategy answers before the generic one could.
            var anchorStrategies = new List<AnchorStrategy>
            {
                new LinkStrategy(),
                new MailToStrategy(),
                new MentionStrategy(),
                new AttachmentAnchorStrategy(),
                new GenericAnchorStrategy()
            };
            return anchorStrategies
                .Select(strategy => strategy.ChangeAnchorToMarkup(node, href, name, title))
                .Filter(markup => !markup.IsNone)
                .First()
                .ValueUnsafe();
        }

        /// <summary>
        /// Wraps the base title in a leading space and double quotes, so a base title Logo becomes
        /// "Logo" (length 7). An empty title stays empty. AttachmentAnchorStrategy relies on this
        /// shape.
        /// </summary>
        public string ExtractTitle(HtmlNode node)
        {
            var title = base.ExtractTitle(node);
            return title.Length > 0 ? $" \"{title}\"" : "";
        }

        private interface AnchorStrategy
        {
            Option<string> ChangeAnchorToMarkup(HtmlNode node, string href, string name, string title);
        }

        private class LinkStrategy : AnchorStrategy
        {
            public Option<string> ChangeAnchorToMarkup(HtmlNode node, string href, string name, string title)
            {
                // Only an href that starts with # counts. The output uses the link text, not the
                // fragment, so href #top with text Top gives [#Top].
                if ( href.IndexOf("#", StringComparison.Ordinal) == 0)
                {
                    return Option<string>.Some($"[#{name}]");
                }
                return Option<string>.None;
            }
        }

        private class MailToStrategy : A.AnchorStrategy
        {
            public Option<string> ChangeAnchorToMarkup(HtmlNode node, string href, string name, string title)
            {
                if (href.IndexOf("mailto:", StringComparison.Ordinal) == 0)
                {
                    return Option<string>.Some($"[{name}|{href}]");
                }
                return Option<string>.None;
            }
        }

        private class MentionStrategy : A.AnchorStrategy
        {
            public Option<string> ChangeAnchorToMarkup(HtmlNode node, string href, string name, string title)
            {
                // The capture takes everything after the first name= up to the end of the href, so
                // ...ViewProfile.jspa?name=someuser yields [~someuser]. If no name= follows, this
                // strategy passes.
                if (href.IndexOf("ViewProfile.jspa") >= 0)
                {
                    var regex = new Regex("name=(.*)", RegexOptions.IgnoreCase);
                    var match = regex.Match(href);
                    if (match.Success && match.Groups.Count >= 2)
                    {
                        return Option<string>.Some("[~" + match.Groups[1] + "]");
                    }
                }
                return Option<string>.None;
            }
        }

        private class AttachmentAnchorStrategy : A.AnchorStrategy
        {
            public Option<string> ChangeAnchorToMarkup(HtmlNode node, string href, string name, string title)
            {
                // Applies only when a title attribute contains "<text> attached" and no rel
                // attribute equals external.
                if (IsAttachmentInternal(node, name))
                {
                    var imgNode = node.SelectNodes("img")?.First();
                    if (imgNode != null && imgNode.GetAttributeValue("src", "").Contains("secure/") && title != "")
                    {
                        // Strips the quoting added by ExtractTitle: for title  "pic.png" (length
                        // 10), Substring(2, 7) gives pic.png, producing !pic.png|thumbnail!. This
                        // is used only when the first child img has a src containing secure/.
                        return $"!{title.Substring(2, title.Length - 3)}|thumbnail!";
                    }
                    // Otherwise the attachment is referenced by its link text, e.g. [^report.pdf].
                    return $"[^{name}]";
                }
                return Option<string>.None;
            }

            private bool IsAttachmentInternal(HtmlNode anchorNode, string name)
            {
                // Both checks also require the anchor to have attributes at all; an anchor with
                // none is not treated as an attachment.
                var hasTitleAtt = anchorNode.HasAttributes &&
                                  anchorNode.Attributes.Any(HasAttachmentNameInTitle(name));
                var hasRelAttExternal = anchorNode.HasAttributes &&
                                        anchorNode.Attributes.None(HasRelTagEqualsExternal);

                return hasTitleAtt && hasRelAttExternal;
            }

            private bool HasRelTagEqualsExternal(HtmlAttribute attribute) => attribute.Name.Equals("rel") && attribute.Value.Equals("external");

            private Func<HtmlAttribute, bool> HasAttachmentNameInTitle(string name) => attr =>
                attr.Name.Equals("title") &&
                attr.Value.Contains($"{name} attached");
        }

        private class GenericAnchorStrategy : A.AnchorStrategy
        {
            /// <summary>
            /// Catch-all that never returns None, which keeps First in Convert from running out of
            /// candidates.
            /// </summary>
            public Option<string> ChangeAnchorToMarkup(HtmlNode node, string href, string name, string title) =>
                Option<string>.Some($"[{name}|{href}]");
        }
    }

}
