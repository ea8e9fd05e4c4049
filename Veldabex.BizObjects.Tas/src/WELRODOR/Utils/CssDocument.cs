/*
 * Parses CSS text once, in the constructor, into a case-insensitive map from selector to a
 * case-insensitive map of property to value. Comments are stripped first, then each rule's
 * selector list is split on commas and its body on semicolons. Rules for the same selector merge,
 * and a later declaration of a property overwrites an earlier one. The outer indexer wraps a
 * selector's declarations, or null when it is unknown, in a CssRule, whose indexer turns any miss
 * into an empty string.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace WELRODOR.Utils
{
    /// <summary>
    /// Style rules read from CSS text: the declarations of each selector by property name. An
    /// unknown selector or property gives an empty string.
    /// </summary>
    public class CssDocument
    {
        /// <summary>
        /// Group 1 takes the selector list before a '{' and group 2 the body up to the next '}';
        /// the whitespace and line breaks caught in group 1 are trimmed per selector later.
        /// </summary>
        private static readonly Regex RuleRegex = new Regex(@"([^{}]+)\{([^}]*)\}", RegexOptions.Compiled);

        private readonly Dictionary<string, Dictionary<string, string>> _rules =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        public CssDocument(string css)
        {
            string text = Regex.Replace(css ?? string.Empty, @"/\*.*?\*/", string.Empty, RegexOptions.Singleline);
            foreach (Match rule in RuleRegex.Matches(text))
            {
                foreach (string rawSelector in rule.Groups[1].Value.Split(','))
                {
                    // ".a, .b" yields "a" and "b"; a compound selector such as "div .x" stays
                    // whole as "div .x".
                    string selector = rawSelector.Trim().TrimStart('.');
                    if (selector.Length == 0)
                    {
                        continue;
                    }
                    Dictionary<string, string> declarations;
                    // A selector seen again reuses its dictionary, so ".a{color:red} .a{margin:0}"
                    // gives "a" both properties.
                    if (!_rules.TryGetValue(selector, out declarations))
                    {
                        declarations = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        _rules[selector] = declarations;
                    }
                    foreach (string declaration in rule.Groups[2].Value.Split(';'))
                    {
                        int colon = declaration.IndexOf(':');
                        // colon > 0 skips the empty segment after a trailing ';' and segments with
                        // no name. "font: 12px/1.5 Arial" splits at the first colon into "font"
                        // and "12px/1.5 Arial".
                        if (colon > 0)
                        {
                            declarations[declaration.Substring(0, colon).Trim()] = declaration.Substring(colon + 1).Trim();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The declarations of a class selector, given with or without its leading dot.
        /// </summary>
        public CssRule this[string selector]
        {
            get
            {
                Dictionary<string, string> declarations;
                // An empty selector is never stored, because the constructor skips it, so a null
                // or blank argument leaves declarations null.
                _rules.TryGetValue((selector ?? string.Empty).Trim().TrimStart('.'), out declarations);
                return new CssRule(declarations);
            }
        }

        public class CssRule
        {
            private readonly Dictionary<string, string> _declarations;

            internal CssRule(Dictionary<string, string> declarations)
            {
                _declarations = declarations;
            }

            public string this[string property]
            {
                get
                {
                    string value;
                    // _declarations is null when the selector was unknown, which makes every
                    // property read return the empty string.
                    if (_declarations != null && _declarations.TryGetValue(property, out value))
                    {
                        return value;
                    }
                    return string.Empty;
                }
            }
        }
    }
}
