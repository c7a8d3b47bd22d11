/*
 * Holds the Exchange extension attributes of one directory object, filled by ProcessResults from a
 * dictionary that maps attribute names to arrays of values. Thirty single-valued attributes,
 * numbered 16 through 45, are kept as strings taken from the first value. Five multi-valued custom
 * attributes are kept as string lists built by ADDataAccess.GetMultiValuedAttribute. The
 * constructor gives every field an empty string or empty list, so no property returns null before
 * ProcessResults runs. After it, a numbered attribute absent from the dictionary keeps its prior
 * value, while each custom list is reassigned from whatever GetMultiValuedAttribute returns.
 */
using System;
using System.Collections.Generic;

namespace Evledex.ActiveDirectory
{
    /// <summary>
    /// Exchange 2007 extension attributes
    /// </summary>
    [Serializable]
    public class ExchangeExtensionAttributes : IExchangeExtensionAttributes
    {
        /// <summary>
        /// Thirty-five names: the thirty numbered attributes and five custom ones. Each numbered
        /// name here is a key that ProcessResults checks for, and each has a field and a read-only
        /// property.
        /// </summary>
        public static readonly string[] AttributesToGet = { "msExchExtensionAttribute16", "msExchExtensionAttribute17", "msExchExtensionAttribute18", "msExchExtensionAttribute19", "msExchExtensionAttribute20", "msExchExtensionAttribute21", "msExchExtensionAttribute22", "msExchExtensionAttribute23", "msExchExtensionAttribute24", "msExchExtensionAttribute25", "msExchExtensionAttribute26", "msExchExtensionAttribute27", "msExchExtensionAttribute28", "msExchExtensionAttribute29", "msExchExtensionAttribute30", "msExchExtensionAttribute31", "msExchExtensionAttribute32", "msExchExtensionAttribute33", "msExchExtensionAttribute34", "msExchExtensionAttribute35", "msExchExtensionAttribute36", "msExchExtensionAttribute37", "msExchExtensionAttribute38", "msExchExtensionAttribute39", "msExchExtensionAttribute40", "msExchExtensionAttribute41", "msExchExtensionAttribute42", "msExchExtensionAttribute43", "msExchExtensionAttribute44", "msExchExtensionAttribute45", "MSExchExtensionCustomAttribute1", "MSExchExtensionCustomAttribute2", "MSExchExtensionCustomAttribute3", "MSExchExtensionCustomAttribute4", "MSExchExtensionCustomAttribute5" };

        /// <summary>
        /// First of thirty string fields, one per numbered attribute; after construction only
        /// ProcessResults writes them, since the properties have no setters. Every field is a
        /// string or a List&lt;string&gt;, so serialization carries the whole state.
        /// </summary>
        private string msExchExtensionAttribute16; // msExchExtensionAttribute16
        private string msExchExtensionAttribute17; // msExchExtensionAttribute17
        private string msExchExtensionAttribute18; // msExchExtensionAttribute18
        private string msExchExtensionAttribute19; // msExchExtensionAttribute19
        private string msExchExtensionAttribute20; // msExchExtensionAttribute20
        /// <summary>
        /// Like its neighbours, this holds the first value exactly as ToString produced it, with no
        /// trimming and no change of case.
        /// </summary>
        private string msExchExtensionAttribute21; // msExchExtensionAttribute21
        private string msExchExtensionAttribute22; // msExchExtensionAttribute22
        private string msExchExtensionAttribute23; // msExchExtensionAttribute23
        private string msExchExtensionAttribute24; // msExchExtensionAttribute24
        private string msExchExtensionAttribute25; // msExchExtensionAttribute25
        private string msExchExtensionAttribute26; // msExchExtensionAttribute26
        private string msExchExtensionAttribute27; // msExchExtensionAttribute27
        private string msExchExtensionAttribute28; // msExchExtensionAttribute28
        private string msExchExtensionAttribute29; // msExchExtensionAttribute29
        private string msExchExtensionAttribute30; // msExchExtensionAttribute30
        private string msExchExtensionAttribute31; // msExchExtensionAttribute31
        private string msExchExtensionAttribute32; // msExchExtensionAttribute32
        private string msExchExtensionAttribute33; // msExchExtensionAttribute33
        private string msExchExtensionAttribute34; // msExchExtensionAttribute34
        private string msExchExtensionAttribute35; // msExchExtensionAttribute35
        /// <summary>
        /// The matching property returns this string directly, and strings cannot be changed in
        /// place, so a caller cannot alter the stored value through it.
        /// </summary>
        private string msExchExtensionAttribute36; // msExchExtensionAttribute36
        private string msExchExtensionAttribute37; // msExchExtensionAttribute37
        private string msExchExtensionAttribute38; // msExchExtensionAttribute38
        private string msExchExtensionAttribute39; // msExchExtensionAttribute39
        private string msExchExtensionAttribute40; // msExchExtensionAttribute40
        private string msExchExtensionAttribute41; // msExchExtensionAttribute41
        private string msExchExtensionAttribute42; // msExchExtensionAttribute42
        private string msExchExtensionAttribute43; // msExchExtensionAttribute43
        private string msExchExtensionAttribute44; // msExchExtensionAttribute44
        /// <summary>
        /// Last numbered string field; numbering starts at 16, so there are thirty, not forty-five.
        /// </summary>
        private string msExchExtensionAttribute45; // msExchExtensionAttribute45
        /// <summary>
        /// The five custom attributes are multi-valued and kept as lists; unlike the string fields,
        /// ProcessResults reassigns each of them on every call, whether or not its key is present.
        /// </summary>
        private List<string> msExchExtensionCustomAttribute1; // msExchExtensionCustomAttribute1
        /// <summary>
        /// The list properties hand out the stored instance, so a caller adding to the list from
        /// MSExchExtensionCustomAttribute2 changes this object's data until ProcessResults replaces
        /// the list.
        /// </summary>
        private List<string> msExchExtensionCustomAttribute2; // msExchExtensionCustomAttribute2
        private List<string> msExchExtensionCustomAttribute3; // msExchExtensionCustomAttribute3
        private List<string> msExchExtensionCustomAttribute4; // msExchExtensionCustomAttribute4
        private List<string> msExchExtensionCustomAttribute5; // msExchExtensionCustomAttribute5

        /// <summary>
        /// Property MSExchExtensionAttribute16 = AD attribute "msExchExtensionAttribute16"
        /// </summary>
        public string MSExchExtensionAttribute16 { get { return this.msExchExtensionAttribute16; } }

        /// <summary>
        /// Property MSExchExtensionAttribute17 = AD attribute "msExchExtensionAttribute17"
        /// </summary>
        public string MSExchExtensionAttribute17 { get { return this.msExchExtensionAttribute17; } }

        /// <summary>
        /// Property MSExchExtensionAttribute18 = AD attribute "msExchExtensionAttribute18"
        /// </summary>
        public string MSExchExtensionAttribute18 { get { return this.msExchExtensionAttribute18; } }

        /// <summary>
        /// Property MSExchExtensionAttribute19 = AD attribute "msExchExtensionAttribute19"
        /// </summary>
        public string MSExchExtensionAttribute19 { get { return this.msExchExtensionAttribute19; } }

        /// <summary>
        /// Property MSExchExtensionAttribute20 = AD attribute "msExchExtensionAttribute20"
        /// </summary>
        public string MSExchExtensionAttribute20 { get { return this.msExchExtensionAttribute20; } }

        /// <summary>
        /// Property MSExchExtensionAttribute21 = AD attribute "msExchExtensionAttribute21"
        /// </summary>
        public string MSExchExtensionAttribute21 { get { return this.msExchExtensionAttribute21; } }

        /// <summary>
        /// Property MSExchExtensionAttribute22 = AD attribute "msExchExtensionAttribute22"
        /// </summary>
        public string MSExchExtensionAttribute22 { get { return this.msExchExtensionAttribute22; } }

        /// <summary>
        /// Property MSExchExtensionAttribute23 = AD attribute "msExchExtensionAttribute23"
        /// </summary>
        public string MSExchExtensionAttribute23 { get { return this.msExchExtensionAttribute23; } }

        /// <summary>
        /// Property MSExchExtensionAttribute24 = AD attribute "msExchExtensionAttribute24"
        /// </summary>
        public string MSExchExtensionAttribute24 { get { return this.msExchExtensionAttribute24; } }

        /// <summary>
        /// Property MSExchExtensionAttribute25 = AD attribute "msExchExtensionAttribute25"
        /// </summary>
        public string MSExchExtensionAttribute25 { get { return this.msExchExtensionAttribute25; } }

        /// <summary>
        /// Property MSExchExtensionAttribute26 = AD attribute "msExchExtensionAttribute26"
        /// </summary>
        public string MSExchExtensionAttribute26 { get { return this.msExchExtensionAttribute26; } }

        /// <summary>
        /// Property MSExchExtensionAttribute27 = AD attribute "msExchExtensionAttribute27"
        /// </summary>
        public string MSExchExtensionAttribute27 { get { return this.msExchExtensionAttribute27; } }

        /// <summary>
        /// Property MSExchExtensionAttribute28 = AD attribute "msExchExtensionAttribute28"
        /// </summary>
        public string MSExchExtensionAttribute28 { get { return this.msExchExtensionAttribute28; } }

        /// <summary>
        /// Property MSExchExtensionAttribute29 = AD attribute "msExchExtensionAttribute29"
        /// </summary>
        public string MSExchExtensionAttribute29 { get { return this.msExchExtensionAttribute29; } }

        /// <summary>
        /// Property MSExchExtensionAttribute30 = AD attribute "msExchExtensionAttribute30"
        /// </summary>
        public string MSExchExtensionAttribute30 { get { return this.msExchExtensionAttribute30; } }

        /// <summary>
        /// Property MSExchExtensionAttribute31 = AD attribute "msExchExtensionAttribute31"
        /// </summary>
        public string MSExchExtensionAttribute31 { get { return this.msExchExtensionAttribute31; } }

        /// <summary>
        /// Property MSExchExtensionAttribute32 = AD attribute "msExchExtensionAttribute32"
        /// </summary>
        public string MSExchExtensionAttribute32 { get { return this.msExchExtensionAttribute32; } }

        /// <summary>
        /// Property MSExchExtensionAttribute33 = AD attribute "msExchExtensionAttribute33"
        /// </summary>
        public string MSExchExtensionAttribute33 { get { return this.msExchExtensionAttribute33; } }

        /// <summary>
        /// Property MSExchExtensionAttribute34 = AD attribute "msExchExtensionAttribute34"
        /// </summary>
        public string MSExchExtensionAttribute34 { get { return this.msExchExtensionAttribute34; } }

        /// <summary>
        /// Property MSExchExtensionAttribute35 = AD attribute "msExchExtensionAttribute35"
        /// </summary>
        public string MSExchExtensionAttribute35 { get { return this.msExchExtensionAttribute35; } }

        /// <summary>
        /// Property MSExchExtensionAttribute36 = AD attribute "msExchExtensionAttribute36"
        /// </summary>
        public string MSExchExtensionAttribute36 { get { return this.msExchExtensionAttribute36; } }

        /// <summary>
        /// Property MSExchExtensionAttribute37 = AD attribute "msExchExtensionAttribute37"
        /// </summary>
        public string MSExchExtensionAttribute37 { get { return this.msExchExtensionAttribute37; } }

        /// <summary>
        /// Property MSExchExtensionAttribute38 = AD attribute "msExchExtensionAttribute38"
        /// </summary>
        public string MSExchExtensionAttribute38 { get { return this.msExchExtensionAttribute38; } }

        /// <summary>
        /// Property MSExchExtensionAttribute39 = AD attribute "msExchExtensionAttribute39"
        /// </summary>
        public string MSExchExtensionAttribute39 { get { return this.msExchExtensionAttribute39; } }

        /// <summary>
        /// Property MSExchExtensionAttribute40 = AD attribute "msExchExtensionAttribute40"
        /// </summary>
        public string MSExchExtensionAttribute40 { get { return this.msExchExtensionAttribute40; } }

        /// <summary>
        /// Property MSExchExtensionAttribute41 = AD attribute "msExchExtensionAttribute41"
        /// </summary>
        public string MSExchExtensionAttribute41 { get { return this.msExchExtensionAttribute41; } }

        /// <summary>
        /// Property MSExchExtensionAttribute42 = AD attribute "msExchExtensionAttribute42"
        /// </summary>
        public string MSExchExtensionAttribute42 { get { return this.msExchExtensionAttribute42; } }

        /// <summary>
        /// Property MSExchExtensionAttribute43 = AD attribute "msExchExtensionAttribute43"
        /// </summary>
        public string MSExchExtensionAttribute43 { get { return this.msExchExtensionAttribute43; } }

        /// <summary>
        /// Property MSExchExtensionAttribute44 = AD attribute "msExchExtensionAttribute44"
        /// </summary>
        public string MSExchExtensionAttribute44 { get { return this.msExchExtensionAttribute44; } }

        /// <summary>
        /// Property MSExchExtensionAttribute45 = AD attribute "msExchExtensionAttribute45"
        /// </summary>
        public string MSExchExtensionAttribute45 { get { return this.msExchExtensionAttribute45; } }

        /// <summary>
        /// Property MSExchExtensionCustomAttribute1 = AD attribute "msExchExtensionCustomAttribute1"
        /// </summary>
        public List<string> MSExchExtensionCustomAttribute1 { get { return this.msExchExtensionCustomAttribute1; } }

        /// <summary>
        /// Property MSExchExtensionCustomAttribute2 = AD attribute "msExchExtensionCustomAttribute2"
        /// </summary>
        public List<string> MSExchExtensionCustomAttribute2 { get { return this.msExchExtensionCustomAttribute2; } }

        /// <summary>
        /// Property MSExchExtensionCustomAttribute3 = AD attribute "msExchExtensionCustomAttribute3"
        /// </summary>
        public List<string> MSExchExtensionCustomAttribute3 { get { return this.msExchExtensionCustomAttribute3; } }

        /// <summary>
        /// Property MSExchExtensionCustomAttribute4 = AD attribute "msExchExtensionCustomAttribute4"
        /// </summary>
        public List<string> MSExchExtensionCustomAttribute4 { get { return this.msExchExtensionCustomAttribute4; } }

        /// <summary>
        /// Property MSExchExtensionCustomAttribute5 = AD attribute "msExchExtensionCustomAttribute5"
        /// </summary>
        public List<string> MSExchExtensionCustomAttribute5 { get { return this.msExchExtensionCustomAttribute5; } }

        /// <summary>
        /// Constructor
        /// </summary>
        public ExchangeExtensionAttributes()
        {
            // Every string starts as String.Empty, so a property read before ProcessResults, or
            // for an attribute the dictionary never held, returns an empty string rather than
            // null.
            this.msExchExtensionAttribute16 = String.Empty;
            this.msExchExtensionAttribute17 = String.Empty;
            this.msExchExtensionAttribute18 = String.Empty;
            this.msExchExtensionAttribute19 = String.Empty;
            this.msExchExtensionAttribute20 = String.Empty;
            this.msExchExtensionAttribute21 = String.Empty;
            this.msExchExtensionAttribute22 = String.Empty;
            this.msExchExtensionAttribute23 = String.Empty;
            this.msExchExtensionAttribute24 = String.Empty;
            this.msExchExtensionAttribute25 = String.Empty;
            this.msExchExtensionAttribute26 = String.Empty;
            this.msExchExtensionAttribute27 = String.Empty;
            this.msExchExtensionAttribute28 = String.Empty;
            this.msExchExtensionAttribute29 = String.Empty;
            this.msExchExtensionAttribute30 = String.Empty;
            this.msExchExtensionAttribute31 = String.Empty;
            this.msExchExtensionAttribute32 = String.Empty;
            this.msExchExtensionAttribute33 = String.Empty;
            this.msExchExtensionAttribute34 = String.Empty;
            this.msExchExtensionAttribute35 = String.Empty;
            this.msExchExtensionAttribute36 = String.Empty;
            this.msExchExtensionAttribute37 = String.Empty;
            this.msExchExtensionAttribute38 = String.Empty;
            this.msExchExtensionAttribute39 = String.Empty;
            this.msExchExtensionAttribute40 = String.Empty;
            this.msExchExtensionAttribute41 = String.Empty;
            this.msExchExtensionAttribute42 = String.Empty;
            this.msExchExtensionAttribute43 = String.Empty;
            this.msExchExtensionAttribute44 = String.Empty;
            // Last of the thirty string initialisations; a new numbered field needs its own line
            // here or it starts as null.
            this.msExchExtensionAttribute45 = String.Empty;
            // These empty lists last only until ProcessResults, which replaces all five with the
            // lists from GetMultiValuedAttribute.
            this.msExchExtensionCustomAttribute1 = new List<string>();
            this.msExchExtensionCustomAttribute2 = new List<string>();
            this.msExchExtensionCustomAttribute3 = new List<string>();
            this.msExchExtensionCustomAttribute4 = new List<string>();
            this.msExchExtensionCustomAttribute5 = new List<string>();
        }

        /// <summary>
        /// Function that processes and sets the class variables from results
        /// </summary>
        public void ProcessResults(Dictionary<string, object[]> attributes)
        {
            // Each numbered attribute follows one pattern: if the key is present, element [0] of
            // its value array is converted with ToString and stored. Further values are ignored,
            // so ["a", "b"] stores "a".
            if (attributes.ContainsKey("msExchExtensionAttribute16"))
                this.msExchExtensionAttribute16 = attributes["msExchExtensionAttribute16"][0].ToString(); // msExchExtensionAttribute16
            // An absent key leaves the field untouched, so two calls combine: a first dictionary
            // holding only attribute 16 and a second holding only 17 leave both set.
            if (attributes.ContainsKey("msExchExtensionAttribute17"))
                this.msExchExtensionAttribute17 = attributes["msExchExtensionAttribute17"][0].ToString(); // msExchExtensionAttribute17
            // A key present with an empty array throws IndexOutOfRangeException at [0], and a null
            // first element throws NullReferenceException at ToString.
            if (attributes.ContainsKey("msExchExtensionAttribute18"))
                this.msExchExtensionAttribute18 = attributes["msExchExtensionAttribute18"][0].ToString(); // msExchExtensionAttribute18
            // The checks run top to bottom, so an exception on one attribute leaves the earlier
            // ones in this call updated and the later ones at their previous values.
            if (attributes.ContainsKey("msExchExtensionAttribute19"))
                this.msExchExtensionAttribute19 = attributes["msExchExtensionAttribute19"][0].ToString(); // msExchExtensionAttribute19
            // Key matching is done by the dictionary passed in, so whether case matters depends on
            // the comparer the caller built it with.
            if (attributes.ContainsKey("msExchExtensionAttribute20"))
                this.msExchExtensionAttribute20 = attributes["msExchExtensionAttribute20"][0].ToString(); // msExchExtensionAttribute20
            // A non-string value becomes text through its own ToString; an integer 7 is stored as
            // "7".
            if (attributes.ContainsKey("msExchExtensionAttribute21"))
                this.msExchExtensionAttribute21 = attributes["msExchExtensionAttribute21"][0].ToString(); // msExchExtensionAttribute21
            if (attributes.ContainsKey("msExchExtensionAttribute22"))
                this.msExchExtensionAttribute22 = attributes["msExchExtensionAttribute22"][0].ToString(); // msExchExtensionAttribute22
            if (attributes.ContainsKey("msExchExtensionAttribute23"))
                this.msExchExtensionAttribute23 = attributes["msExchExtensionAttribute23"][0].ToString(); // msExchExtensionAttribute23
            if (attributes.ContainsKey("msExchExtensionAttribute24"))
                this.msExchExtensionAttribute24 = attributes["msExchExtensionAttribute24"][0].ToString(); // msExchExtensionAttribute24
            if (attributes.ContainsKey("msExchExtensionAttribute25"))
                this.msExchExtensionAttribute25 = attributes["msExchExtensionAttribute25"][0].ToString(); // msExchExtensionAttribute25
            if (attributes.ContainsKey("msExchExtensionAttribute26"))
                this.msExchExtensionAttribute26 = attributes["msExchExtensionAttribute26"][0].ToString(); // msExchExtensionAttribute26
            if (attributes.ContainsKey("msExchExtensionAttribute27"))
                this.msExchExtensionAttribute27 = attributes["msExchExtensionAttribute27"][0].ToString(); // msExchExtensionAttribute27
            if (attributes.ContainsKey("msExchExtensionAttribute28"))
                this.msExchExtensionAttribute28 = attributes["msExchExtensionAttribute28"][0].ToString(); // msExchExtensionAttribute28
            if (attributes.ContainsKey("msExchExtensionAttribute29"))
                this.msExchExtensionAttribute29 = attributes["msExchExtensionAttribute29"][0].ToString(); // msExchExtensionAttribute29
            // Stored text keeps whatever case and whitespace the directory returned; unlike
            // mailNickname in ExchangeBaseAttributes, nothing here lowercases it.
            if (attributes.ContainsKey("msExchExtensionAttribute30"))
                this.msExchExtensionAttribute30 = attributes["msExchExtensionAttribute30"][0].ToString(); // msExchExtensionAttribute30
            if (attributes.ContainsKey("msExchExtensionAttribute31"))
                this.msExchExtensionAttribute31 = attributes["msExchExtensionAttribute31"][0].ToString(); // msExchExtensionAttribute31
            if (attributes.ContainsKey("msExchExtensionAttribute32"))
                this.msExchExtensionAttribute32 = attributes["msExchExtensionAttribute32"][0].ToString(); // msExchExtensionAttribute32
            if (attributes.ContainsKey("msExchExtensionAttribute33"))
                this.msExchExtensionAttribute33 = attributes["msExchExtensionAttribute33"][0].ToString(); // msExchExtensionAttribute33
            if (attributes.ContainsKey("msExchExtensionAttribute34"))
                this.msExchExtensionAttribute34 = attributes["msExchExtensionAttribute34"][0].ToString(); // msExchExtensionAttribute34
            // A first element that is an empty string makes the field empty, the same as the
            // constructor default, so an empty property does not show whether the attribute was
            // present.
            if (attributes.ContainsKey("msExchExtensionAttribute35"))
                this.msExchExtensionAttribute35 = attributes["msExchExtensionAttribute35"][0].ToString(); // msExchExtensionAttribute35
            if (attributes.ContainsKey("msExchExtensionAttribute36"))
                this.msExchExtensionAttribute36 = attributes["msExchExtensionAttribute36"][0].ToString(); // msExchExtensionAttribute36
            if (attributes.ContainsKey("msExchExtensionAttribute37"))
                this.msExchExtensionAttribute37 = attributes["msExchExtensionAttribute37"][0].ToString(); // msExchExtensionAttribute37
            if (attributes.ContainsKey("msExchExtensionAttribute38"))
                this.msExchExtensionAttribute38 = attributes["msExchExtensionAttribute38"][0].ToString(); // msExchExtensionAttribute38
            if (attributes.ContainsKey("msExchExtensionAttribute39"))
                this.msExchExtensionAttribute39 = attributes["msExchExtensionAttribute39"][0].ToString(); // msExchExtensionAttribute39
            // To clear a stored value, the dictionary must hold the key with an empty string as
            // its first value; leaving the key out keeps the old value.
            if (attributes.ContainsKey("msExchExtensionAttribute40"))
                this.msExchExtensionAttribute40 = attributes["msExchExtensionAttribute40"][0].ToString(); // msExchExtensionAttribute40
            if (attributes.ContainsKey("msExchExtensionAttribute41"))
                this.msExchExtensionAttribute41 = attributes["msExchExtensionAttribute41"][0].ToString(); // msExchExtensionAttribute41
            if (attributes.ContainsKey("msExchExtensionAttribute42"))
                this.msExchExtensionAttribute42 = attributes["msExchExtensionAttribute42"][0].ToString(); // msExchExtensionAttribute42
            if (attributes.ContainsKey("msExchExtensionAttribute43"))
                this.msExchExtensionAttribute43 = attributes["msExchExtensionAttribute43"][0].ToString(); // msExchExtensionAttribute43
            if (attributes.ContainsKey("msExchExtensionAttribute44"))
                this.msExchExtensionAttribute44 = attributes["msExchExtensionAttribute44"][0].ToString(); // msExchExtensionAttribute44
            // Last numbered attribute; a name added to AttributesToGet also needs a field and a
            // check here, or its value in the dictionary is never stored.
            if (attributes.ContainsKey("msExchExtensionAttribute45"))
                this.msExchExtensionAttribute45 = attributes["msExchExtensionAttribute45"][0].ToString(); // msExchExtensionAttribute45

            // msExchExtensionCustomAttribute*
            this.msExchExtensionCustomAttribute1 = ADDataAccess.GetMultiValuedAttribute<string>("msExchExtensionCustomAttribute1", attributes);
            // Called unconditionally, so the field takes whatever GetMultiValuedAttribute returns
            // for this name even when the dictionary lacks the key, replacing the list from the
            // constructor or an earlier call.
            this.msExchExtensionCustomAttribute2 = ADDataAccess.GetMultiValuedAttribute<string>("msExchExtensionCustomAttribute2", attributes);
            this.msExchExtensionCustomAttribute3 = ADDataAccess.GetMultiValuedAttribute<string>("msExchExtensionCustomAttribute3", attributes);
            this.msExchExtensionCustomAttribute4 = ADDataAccess.GetMultiValuedAttribute<string>("msExchExtensionCustomAttribute4", attributes);
            // A caller that took a list from the property before this call keeps the old instance;
            // the property returns the new list afterward.
            this.msExchExtensionCustomAttribute5 = ADDataAccess.GetMultiValuedAttribute<string>("msExchExtensionCustomAttribute5", attributes);
        }
    }
}
