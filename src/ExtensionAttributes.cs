/*
 * Holds the fifteen extension attribute values of one directory entry as strings and fills them
 * from a query result. AttributesToGet lists the attribute names. ProcessResults takes a map from
 * attribute name to its values and copies the first value of each attribute it finds into the
 * matching property. The constructor first sets every property to an empty string, so an attribute
 * missing from the result reads as empty rather than null. Because the class is marked
 * Serializable, its private backing fields are what binary serialization stores.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;

namespace Evledex.ActiveDirectory
{
    /// <summary>
    /// Extension Attributes from Active Directory
    /// </summary>
    [Serializable]
    public class ExtensionAttributes
    {
        /// <summary>
        /// Fifteen names, numbered 1 to 15 in order, each starting with an upper-case E.
        /// ProcessResults looks keys up with a lower-case e. A dictionary with the default
        /// case-sensitive comparer must use the lower-case spelling for its values to be picked up;
        /// one built with a case-insensitive comparer accepts either spelling.
        /// </summary>
        public static readonly string[] AttributesToGet = { "ExtensionAttribute1", "ExtensionAttribute2", "ExtensionAttribute3", "ExtensionAttribute4", "ExtensionAttribute5", "ExtensionAttribute6", "ExtensionAttribute7", "ExtensionAttribute8", "ExtensionAttribute9", "ExtensionAttribute10", "ExtensionAttribute11", "ExtensionAttribute12", "ExtensionAttribute13", "ExtensionAttribute14", "ExtensionAttribute15" };

        /// <summary>
        /// Each property below is a plain wrapper over its backing field with no checks, so a
        /// public setter can still store null after construction.
        /// </summary>
        private string _extensionAttribute1;
        public string ExtensionAttribute1
        {
            get { return _extensionAttribute1; }
            set
            {
                _extensionAttribute1 = value;
            }
        }

        private string _extensionAttribute2;
        public string ExtensionAttribute2
        {
            get { return _extensionAttribute2; }
            set
            {
                _extensionAttribute2 = value;
            }
        }

        private string _extensionAttribute3;
        public string ExtensionAttribute3
        {
            get { return _extensionAttribute3; }
            set
            {
                _extensionAttribute3 = value;
            }
        }

        private string _extensionAttribute4;
        public string ExtensionAttribute4
        {
            get { return _extensionAttribute4; }
            set
            {
                _extensionAttribute4 = value;
            }
        }

        private string _extensionAttribute5;
        public string ExtensionAttribute5
        {
            get { return _extensionAttribute5; }
            set
            {
                _extensionAttribute5 = value;
            }
        }

        private string _extensionAttribute6;
        public string ExtensionAttribute6
        {
            get { return _extensionAttribute6; }
            set
            {
                _extensionAttribute6 = value;
            }
        }

        private string _extensionAttribute7;
        public string ExtensionAttribute7
        {
            get { return _extensionAttribute7; }
            set
            {
                _extensionAttribute7 = value;
            }
        }

        private string _extensionAttribute8;
        public string ExtensionAttribute8
        {
            get { return _extensionAttribute8; }
            set
            {
                _extensionAttribute8 = value;
            }
        }

        private string _extensionAttribute9;
        public string ExtensionAttribute9
        {
            get { return _extensionAttribute9; }
            set
            {
                _extensionAttribute9 = value;
            }
        }

        private string _extensionAttribute10;
        public string ExtensionAttribute10
        {
            get { return _extensionAttribute10; }
            set
            {
                _extensionAttribute10 = value;
            }
        }

        private string _extensionAttribute11;
        public string ExtensionAttribute11
        {
            get { return _extensionAttribute11; }
            set
            {
                _extensionAttribute11 = value;
            }
        }

        private string _extensionAttribute12;
        public string ExtensionAttribute12
        {
            get { return _extensionAttribute12; }
            set
            {
                _extensionAttribute12 = value;
            }
        }

        /// <summary>
        /// Attributes 13 to 15 have protected setters, so only this class (the constructor and
        /// ProcessResults) and derived classes can assign them. Outside code can read them but,
        /// unlike 1 to 12, cannot write them.
        /// </summary>
        private string _extensionAttribute13;
        public string ExtensionAttribute13
        {
            get { return _extensionAttribute13; }
            protected set
            {
                _extensionAttribute13 = value;
            }
        }

        private string _extensionAttribute14;
        public string ExtensionAttribute14
        {
            get { return _extensionAttribute14; }
            protected set
            {
                _extensionAttribute14 = value;
            }
        }

        private string _extensionAttribute15;
        public string ExtensionAttribute15
        {
            get { return _extensionAttribute15; }
            protected set
            {
                _extensionAttribute15 = value;
            }
        }

        //Setup extension attributes as empty initially
        public ExtensionAttributes()
        {
            // The empty start matters because ProcessResults writes only the attributes present in
            // its input. Any attribute it skips keeps this value, so readers get "" instead of
            // null.
            this.ExtensionAttribute1 = string.Empty;
            this.ExtensionAttribute2 = string.Empty;
            this.ExtensionAttribute3 = string.Empty;
            this.ExtensionAttribute4 = string.Empty;
            this.ExtensionAttribute5 = string.Empty;
            this.ExtensionAttribute6 = string.Empty;
            this.ExtensionAttribute7 = string.Empty;
            this.ExtensionAttribute8 = string.Empty;
            this.ExtensionAttribute9 = string.Empty;
            this.ExtensionAttribute10 = string.Empty;
            this.ExtensionAttribute11 = string.Empty;
            this.ExtensionAttribute12 = string.Empty;
            this.ExtensionAttribute13 = string.Empty;
            this.ExtensionAttribute14 = string.Empty;
            this.ExtensionAttribute15 = string.Empty;
        }

        /// <summary>
        /// Runs fifteen independent key checks, one per attribute. A key that is absent leaves the
        /// property unchanged, so calling this twice only overwrites attributes present in the
        /// second map. For each key found, only element 0 of its value array is used and converted
        /// with ToString. A null dictionary, an empty array or a null first element makes this
        /// throw partway through, leaving earlier properties already updated.
        /// </summary>
        public void ProcessResults(Dictionary<string, object[]> attributes)
        {
            // Example: a map whose "extensionAttribute1" entry holds { 42, "x" } sets
            // ExtensionAttribute1 to "42" and ignores "x".
            if (attributes.ContainsKey(@"extensionAttribute1"))
                this.ExtensionAttribute1 = attributes[@"extensionAttribute1"][0].ToString();
            if (attributes.ContainsKey(@"extensionAttribute2"))
                this.ExtensionAttribute2 = attributes[@"extensionAttribute2"][0].ToString();
            if (attributes.ContainsKey(@"extensionAttribute3"))
                this.ExtensionAttribute3 = attributes[@"extensionAttribute3"][0].ToString();
            if (attributes.ContainsKey(@"extensionAttribute4"))
                this.ExtensionAttribute4 = attributes[@"extensionAttribute4"][0].ToString();
            if (attributes.ContainsKey(@"extensionAttribute5"))
                this.ExtensionAttribute5 = attributes[@"extensionAttribute5"][0].ToString();
            if (attributes.ContainsKey(@"extensionAttribute6"))
                this.ExtensionAttribute6 = attributes[@"extensionAttribute6"][0].ToString();
            if (attributes.ContainsKey(@"extensionAttribute7"))
                this.ExtensionAttribute7 = attributes[@"extensionAttribute7"][0].ToString();
            if (attributes.ContainsKey(@"extensionAttribute8"))
                this.ExtensionAttribute8 = attributes[@"extensionAttribute8"][0].ToString();
            if (attributes.ContainsKey(@"extensionAttribute9"))
                this.ExtensionAttribute9 = attributes[@"extensionAttribute9"][0].ToString();
            if (attributes.ContainsKey(@"extensionAttribute10"))
                this.ExtensionAttribute10 = attributes[@"extensionAttribute10"][0].ToString();
            if (attributes.ContainsKey(@"extensionAttribute11"))
                this.ExtensionAttribute11 = attributes[@"extensionAttribute11"][0].ToString();
            if (attributes.ContainsKey(@"extensionAttribute12"))
                this.ExtensionAttribute12 = attributes[@"extensionAttribute12"][0].ToString();
            // These three assignments work from inside the class even though the setters are
            // protected.
            if (attributes.ContainsKey(@"extensionAttribute13"))
                this.ExtensionAttribute13 = attributes[@"extensionAttribute13"][0].ToString();
            if (attributes.ContainsKey(@"extensionAttribute14"))
                this.ExtensionAttribute14 = attributes[@"extensionAttribute14"][0].ToString();
            if (attributes.ContainsKey(@"extensionAttribute15"))
                this.ExtensionAttribute15 = attributes[@"extensionAttribute15"][0].ToString();
        }
    }
}
