/*
 * Maps a remote host to a named set of string settings read from XML configuration. LoadProfiles
 * reads a 'profiles' element, whose child elements each become a Profile keyed by element name. It
 * also reads a 'patterns' element, whose 'pattern' children each tie an optional remote-host
 * regular expression to one of those profiles. The resulting list replaces the shared static
 * pattern list in a single assignment. GetProfile scans that list in document order and returns
 * the first matching profile, whose values are looked up by case-insensitive name, as strings or
 * parsed integers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

#pragma warning disable 1591

namespace CYNOVIA
{
    internal static class ProfileSettings
    {
        #region Classes

        /// <summary>
        /// Links one host expression to a profile resolved at load time, so matching does no name
        /// lookup.
        /// </summary>
        private class Pattern
        {
            // pattern matches remote host?
            private Regex remoteHost; // null to match any string
            private readonly Profile profile;

            private readonly string name;

            public Pattern(XmlElement node, Dictionary<string, Profile> profilesByName)
            {
                name = XmlHelper.GetAttributeValue(node, "name");

                try
                {
                    string profileName = XmlHelper.GetAttributeValue(node, "profile");

                    // An unknown profile name fails the whole pattern; the catch below wraps the
                    // error with the pattern's name.
                    if (!profilesByName.TryGetValue(profileName, out profile))
                        throw new Exception(string.Format("profile not found by name '{0}'", profileName));

                    string remoteHostRegex = node.GetAttribute("remoteHost");
                    // The attribute text is compiled as a .NET regular expression; invalid syntax
                    // throws here and is reported like a missing profile.
                    if (remoteHostRegex != null)
                        remoteHost = new Regex(remoteHostRegex);
                }
                catch (Exception exc)
                {
                    throw new Exception(string.Format("cannot parse pattern XML node '{0}': {1}", name, exc.Message));
                }
            }

            public override string ToString()
            {
                return name;
            }

            public Profile Match(string remoteHost)
            {
                // A pattern without a compiled expression matches every host; IsMatch searches
                // anywhere in the string unless the expression is anchored, so 'abc' matches
                // 'xabcx'.
                if (this.remoteHost != null && !this.remoteHost.IsMatch(remoteHost))
                    return null;

                return profile;
            }
        }

        public class Profile
        {
            private readonly string name;
            private readonly Dictionary<string, string> values = new Dictionary<string, string>();


            public Profile(string name, XmlElement profileNode)
            {
                this.name = name;

                foreach (XmlElement node in XmlHelper.GetSubElements(profileNode, "setting"))
                {
                    // Names are lowercased here and in TryGetValue, which makes lookups
                    // case-insensitive; two settings whose names differ only in case make Add
                    // throw, and the caller decides whether that is fatal.
                    values.Add(XmlHelper.GetAttributeValue(node, "name").ToLower(), XmlHelper.GetAttributeValue(node, "value"));
                }
            }

            public override string ToString()
            {
                return name;
            }

            public bool TryGetValue(string name, out string value)
            {
                return values.TryGetValue(name.ToLower(), out value);
            }

            public bool TryGetValue(string name, out int value)
            {
                string tmp;
                if (!values.TryGetValue(name.ToLower(), out tmp))
                {
                    // Returns false with value 0 both when the name is missing and when the text
                    // is not an integer; only the parse failure is logged.
                    value = 0;
                    return false;
                }
                else if (!int.TryParse(tmp, out value))
                {
                    Logs.WriteError("cannot parse profile '{0}' value '{1}' (name = '{2}')", this, tmp, name);
                    return false;
                }

                return true;
            }
        }

        #endregion

        #region Members

        /// <summary>
        /// Null until the first load that finds both nodes, and never set back to null, so a failed
        /// reload keeps the earlier list.
        /// </summary>
        static List<Pattern> patterns;

        #endregion

        #region Public functions

        public static void LoadProfiles(XmlElement documentElement)
        {
            try
            {
                XmlElement profilesNode = XmlHelper.GetSubElementNullable(documentElement, "profiles");
                XmlElement patternsNode = XmlHelper.GetSubElementNullable(documentElement, "patterns");

                // When either node is missing nothing changes, so a file without these sections
                // leaves any loaded patterns in place.
                if (profilesNode != null && patternsNode != null)
                {
                    // load profiles from 'profiles' node
                    var profilesByName = LoadProfilesByName(profilesNode);

                    // load profile patterns from 'patterns' node
                    var newPatterns = LoadPatterns(patternsNode, profilesByName);

                    patterns = newPatterns;
                }
            }
            catch (Exception exc)
            {
                // Errors are logged, not thrown; patterns is assigned only after both loading
                // steps have finished.
                Logs.OnException(exc, null, null, true);
            }
        }

        private static Dictionary<string, Profile> LoadProfilesByName(XmlElement profilesNode)
        {
            var rv = new Dictionary<string, Profile>();

            foreach (XmlElement node in XmlHelper.GetSubElements(profilesNode))
            {
                try
                {
                    // Profiles are keyed by element name, so a repeated element name makes Add
                    // throw.
                    rv.Add(node.Name, new Profile(node.Name, node));
                }
                catch (Exception exc)
                {
                    // On first load a bad profile is logged and skipped, and patterns that refer
                    // to it then fail one by one; on reload the exception reaches LoadProfiles, so
                    // the whole new set is dropped.
                    if (patterns != null) // replace patterns only if all patterns have been loaded
                        throw exc;
                    else
                        Logs.OnException(exc, null, null, true);
                }
            }

            return rv;
        }

        private static List<Pattern> LoadPatterns(XmlElement patternsNode, Dictionary<string, Profile> profilesByName)
        {
            var rv = new List<Pattern>();

            foreach (XmlElement node in XmlHelper.GetSubElements(patternsNode, "pattern"))
            {
                try
                {
                    // List order follows the document and decides priority in GetProfile.
                    rv.Add(new Pattern(node, profilesByName));
                }
                catch (Exception exc)
                {
                    if (patterns != null) // replace patterns only if all patterns have been loaded
                        throw exc;
                    else
                        Logs.OnException(exc, null, null, true);
                }
            }

            return rv;
        }

        public static Profile GetProfile(string remoteHost)
        {
            Logs.Write("searching for profile.. remoteHost = '{0}'", remoteHost);

            // Before a successful load, no host gets a profile.
            if (patterns == null)
                return null;

            foreach (Pattern p in patterns)
            {
                Profile rv = p.Match(remoteHost);

                if (rv != null)
                {
                    Logs.Write("found matching pattern '{0}', profile '{1}'", p, rv);
                    return rv;
                }
            }

            Logs.Write("no matching pattern was found");
            return null;
        }

        #endregion

    }
}
