/*
 * Holds five boolean flags (basic, file, lookup, env, registry) and moves them between three
 * forms: the XML elements named on the properties, a comma-separated text form written by
 * ToString, and the same text read back by FromString. Basic starts on and the rest off, so a
 * fresh instance, such as the one GetEnvironmentAnno returns, reads as "basic".
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using System.IO;

namespace GalneNia
{
    public class AnnotationDetail
    {
        bool m_File = false;
        bool m_Lookup = false;
        bool m_Environment = false;
        bool m_Registry = false;
        /// <summary>
        /// This is the only flag that defaults to true.
        /// </summary>
        bool m_Basic = true;

        /// <summary>
        /// XmlSerializer needs a public parameterless constructor to create instances when
        /// deserializing; this one leaves the field defaults in place.
        /// </summary>
        public AnnotationDetail()
        {
        }

        public AnnotationDetail(bool basic, bool file, bool lookup, bool env, bool registry)
        {
            this.Basic = basic;
            this.File = file;
            this.Lookup = lookup;
            this.Environment = env;
            this.Registry = registry;
        }

        /// <summary>
        /// Appends a token and a comma for each set flag in a fixed order, then trims commas from
        /// the ends. With Basic and Lookup set this gives "basic,lookup," and then "basic,lookup";
        /// with no flags set it gives an empty string.
        /// </summary>
        public override string ToString()
        {
            string returnValue = "";

            if (this.Basic)
            {
                returnValue += "basic,";
            }

            if (this.File)
            {
                returnValue += "file,";
            }

            if (this.Lookup)
            {
                returnValue += "lookup,";
            }

            if (this.Environment)
            {
                returnValue += "env,";
            }

            if (this.Registry)
            {
                returnValue += "registry,";
            }

            returnValue = returnValue.Trim(new char[] {','});
            return returnValue;
        }

        /// <summary>
        /// Only turns flags on, so a flag already set stays set even if its token is absent. Tokens
        /// are lower-cased but not trimmed, so "basic, file" leaves File unset. Unknown tokens are
        /// skipped, the result is true in every case, and a null input throws at ToLower.
        /// </summary>
        public bool FromString(string input)
        {
            foreach (string s in input.ToLower().Split(new char[] {','}))
            {
                if (s == "basic")
                {
                    m_Basic = true;
                }
                else if (s == "file")
                {
                    m_File = true;
                }
                else if (s == "lookup")
                {
                    m_Lookup = true;
                }
                else if (s == "env")
                {
                    m_Environment = true;
                }
                else if (s == "registry")
                {
                    m_Registry = true;
                }
            }
            return true;
        }

        [XmlElement("Basic")]
        public bool Basic
        {
            get { return m_Basic; }
            set {
                if (m_Basic != value) {
                    m_Basic = value;
                }
            }
        }

        [XmlElement("File")]
        public bool File
        {
            get { return m_File; }
            set {
                if (m_File != value) {
                    m_File = value;
                }
            }
        }

        [XmlElement("Lookup")]
        public bool Lookup
        {
            get { return m_Lookup; }
            set {
                if (m_Lookup != value) {
                    m_Lookup = value;
                }
            }
        }

        [XmlElement("Environment")]
        public bool Environment
        {
            get { return m_Environment; }
            set {
                if (m_Environment != value) {
                    m_Environment = value;
                }
            }
        }

        [XmlElement("Registry")]
        public bool Registry
        {
            get { return m_Registry; }
            set {
                if (m_Registry != value) {
                    m_Registry = value;
                }
            }
        }

        /// <summary>
        /// Returns a new default instance with only Basic set.
        /// </summary>
        public AnnotationDetail GetEnvironmentAnno()
        {
            AnnotationDetail ev = new AnnotationDetail();
            return ev;
        }
    }
}
