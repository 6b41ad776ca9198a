/*
 * Read-only contact and postal details of an account, parsed in one pass from the child elements
 * of the Contact node that AccountInfo passes in. Every listed element must exist.
 * SelectSingleNode returns null for a missing one, and reading InnerText then throws, so the
 * constructor fails instead of returning a half-filled object.
 */
using System;
using System.Xml;

namespace GartaZo
{
    public class ContactInfo
    {
        private string firstName;
        private string lastName;
        private string middleInitial;
        private string phoneNumber;
        private string emailAddress;
        private EmailFormat emailFormat;
        private string addressLine1;
        private string addressLine2;
        private string city;
        private string state;
        private Countries country;
        private string postalCode;

        public string FirstName { get { return firstName; } }
        public string LastName { get { return lastName; } }
        public string MiddleInitial { get { return middleInitial; } }
        public string PhoneNumber { get { return phoneNumber; } }
        public string EmailAddress { get { return emailAddress; } }
        public EmailFormat EmailFormat { get { return emailFormat; } }
        public string AddressLine1 { get { return addressLine1; } }
        public string AddressLine2 { get { return addressLine2; } }
        public string City { get { return city; } }
        public string State { get { return state; } }
        public Countries Country { get { return country; } }
        public string PostalCode { get { return postalCode; } }

        internal ContactInfo(XmlNode data)
        {
            firstName = data.SelectSingleNode("FirstName").InnerText;
            lastName = data.SelectSingleNode("LastName").InnerText;
            // MiddleInitial and AddressLine2 must still be present as elements. An empty element
            // gives an empty string.
            middleInitial = data.SelectSingleNode("MiddleInitial").InnerText;
            phoneNumber = data.SelectSingleNode("PhoneNumber").InnerText;
            emailAddress = data.SelectSingleNode("EmailAddress").InnerText;
            // The format is matched by enum name, ignoring case. An unknown name throws
            // ArgumentException.
            emailFormat = (EmailFormat)Enum.Parse(typeof(EmailFormat), data.SelectSingleNode("EmailFormat").InnerText, true);
            addressLine1 = data.SelectSingleNode("AddressLine1").InnerText;
            addressLine2 = data.SelectSingleNode("AddressLine2").InnerText;
            city = data.SelectSingleNode("City").InnerText;
            state = data.SelectSingleNode("State").InnerText;
            // The numeric CountryID is cast straight to Countries. The cast does not check that
            // the number is a defined member, so an unknown ID gives an unnamed enum value instead
            // of an error.
            country = (Countries)int.Parse(data.SelectSingleNode("CountryID").InnerText);
            postalCode = data.SelectSingleNode("PostalCode").InnerText;
        }
    }
}
