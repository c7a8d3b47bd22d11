using System;
using System.Collections.Generic;

namespace Evledex.ActiveDirectory
{
    /// <summary>
    /// Represents a collection of telephone attributes associated with an Active Directory object.
    /// </summary>
    [Serializable]
    public class TelephoneAttributes : ITelephoheAttributes
    {
        /// <summary>
        /// Gets the LDAP attributes to retrieve.
        /// </summary>
        public static readonly string[] AttributesToGet
            = new string[] { "homePhone", "otherHomePhone", "ipPhone", "otherIpPhone", "mobile", "otherMobile", "primaryInternationalISDNNumber", "pager", "otherPager", "telephoneNumber", "otherTelephone" };

        /// <summary>
        /// Every field starts empty in the constructor and only changes when its attribute is
        /// present, so a getter never returns null.
        /// </summary>
        private string homePhone;
        private string otherHomePhone;
        private string ipPhone;
        private string otherIpPhone;
        private string mobile;
        private string otherMobile;
        private string primaryInternationalISDNNumber;
        private string pager;
        private string otherPager;
        private string telephoneNumber;
        private string otherTelephone;

        /// <summary>
        /// Gets The home telephone number of a user.
        /// </summary>
        /// <value>
        /// Type: <see cref="System.String" />
        /// </value>
        public string HomePhone
        {
            get { return this.homePhone; }
        }

        /// <summary>
        /// Gets Additional phone numbers that the administrator typed for the home phone attribute.
        /// </summary>
        /// <value>
        /// Type: <see cref="System.String" />
        /// </value>
        public string OtherHomePhone
        {
            get { return this.otherHomePhone; }
        }

        /// <summary>
        /// Gets the primary telephone number for Internet Protocol (IP).
        /// </summary>
        /// <value>
        /// Type: <see cref="System.String" />
        /// </value>
        public string IpPhone
        {
            get { return this.ipPhone; }
        }

        /// <summary>
        /// Gets additional telephone numbers that the administrator typed for the IPPhone Attribute.
        /// </summary>
        /// <value>
        /// Type: <see cref="System.String" />
        /// </value>
        public string OtherIpPhone
        {
            get { return this.otherIpPhone; }
        }

        /// <summary>
        /// Gets the primary mobile telephone number.
        /// </summary>
        /// <value>
        /// Type: <see cref="System.String" />
        /// </value>
        public string Mobile
        {
            get { return this.mobile; }
        }

        /// <summary>
        /// Gets additional mobile numbers that the administrator has typed.
        /// </summary>
        /// <value>
        /// Type: <see cref="System.String" />
        /// </value>
        public string OtherMobile
        {
            get { return this.otherMobile; }
        }

        /// <summary>
        /// Gets the primary International Integrated Services Digital Network (ISDN) number.
        /// </summary>
        /// <value>
        /// Type: <see cref="System.String" />
        /// </value>
        public string PrimaryInternationalISDNNumber
        {
            get { return this.primaryInternationalISDNNumber; }
        }

        /// <summary>
        /// Gets the primary pager number.
        /// </summary>
        /// <value>
        /// Type: <see cref="System.String" />
        /// </value>
        public string Pager
        {
            get { return this.pager; }
        }

        /// <summary>
        /// Gets additional pager numbers that the administrator has typed.
        /// </summary>
        /// <value>
        /// Type: <see cref="System.String" />
        /// </value>
        public string OtherPager
        {
            get { return this.otherPager; }
        }

        /// <summary>
        /// Gets the primary telephone number.
        /// </summary>
        /// <value>
        /// Type: <see cref="System.String" />
        /// </value>
        public string TelephoneNumber
        {
            get { return this.telephoneNumber; }
        }

        /// <summary>
        /// Gets additional telephone numbers that the administrator has typed.
        /// </summary>
        /// <value>
        /// Type: <see cref="System.String" />
        /// </value>
        public string OtherTelephone
        {
            get { return this.otherTelephone; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TelephoneAttributes" /> class.
        /// </summary>
        public TelephoneAttributes()
        {
            // populate local variables
            this.homePhone = string.Empty;
            // The remaining fields also start empty, so a record with no phone attributes reads as
            // all blank values.
            this.otherHomePhone = string.Empty;
            this.ipPhone = string.Empty;
            this.otherIpPhone = string.Empty;
            this.mobile = string.Empty;
            this.otherMobile = string.Empty;
            this.primaryInternationalISDNNumber = string.Empty;
            this.pager = string.Empty;
            this.otherPager = string.Empty;
            this.telephoneNumber = string.Empty;
            this.otherTelephone = string.Empty;
        }

        /// <summary>
        /// Iterate attributes passed to populate properties.
        /// </summary>
        /// <param name="attributes">A collection of LDAP attributes to process.</param>
        public void ProcesResults(Dictionary<string, object[]> attributes)
        {
            // A null dictionary throws here, since it is used without a check. Only the first
            // value is kept, so any further values of a multi-valued "other" attribute are
            // dropped.
            if (attributes.ContainsKey("homePhone"))
                this.homePhone = attributes["homePhone"][0].ToString();

            // Like the other "other" attributes, this one can hold several numbers, but only the
            // first survives.
            if (attributes.ContainsKey("otherHomePhone"))
                this.otherHomePhone = attributes["otherHomePhone"][0].ToString();

            if (attributes.ContainsKey("ipPhone"))
                this.ipPhone = attributes["ipPhone"][0].ToString();

            if (attributes.ContainsKey("otherIpPhone"))
                this.otherIpPhone = attributes["otherIpPhone"][0].ToString();

            if (attributes.ContainsKey("mobile"))
                this.mobile = attributes["mobile"][0].ToString();

            if (attributes.ContainsKey("otherMobile"))
                this.otherMobile = attributes["otherMobile"][0].ToString();

            if (attributes.ContainsKey("primaryInternationalISDNNumber"))
                this.primaryInternationalISDNNumber = attributes["primaryInternationalISDNNumber"][0].ToString();

            if (attributes.ContainsKey("pager"))
                this.pager = attributes["pager"][0].ToString();

            if (attributes.ContainsKey("otherPager"))
                this.otherPager = attributes["otherPager"][0].ToString();

            // A missing key leaves the earlier value, so calling this again with a smaller set
            // does not clear fields set by an earlier call.
            if (attributes.ContainsKey("telephoneNumber"))
                this.telephoneNumber = attributes["telephoneNumber"][0].ToString();

            if (attributes.ContainsKey("otherTelephone"))
                this.otherTelephone = attributes["otherTelephone"][0].ToString();
        }
    }
}
