/*
 * Holds plain record types for results, documents, members, companies, contacts, tickets, menu
 * entries, custom fields, agreements and catalog products. Every type here except EntityTypeRef
 * derives from BasicObject. Their public properties are matched to JSON keys by name in FromJson.
 * Reference properties such as menuLocation, type, company, product and catalogItem are built from
 * nested dictionaries through the same recursive call.
 */
using System;

namespace WelreTor
{
    /// <summary>
    /// Carries a success flag plus error, code and message text.
    /// </summary>
    public class CWResult : BasicObject
    {
        public bool success { get; set; }
        public string error { get; set; }
        public string code { get; set; }
        public string message { get; set; }


        /// <summary>
        /// ResultObject and MaxSeq are fields, not properties, so FromJson never sets them and
        /// ToString never prints them, while ToJsonString includes them.
        /// </summary>
        public object ResultObject = null;


        public int MaxSeq = 1;
    }

    public class ReportEntry : BasicObject
    {
        public string name { get; set; }       
    }

    public class CW_Document : BasicObject
    {
        public long id { get; set; }

        public string title { get; set; }

        public string fileName { get; set; }

        public string serverFileName { get; set; }

        public string owner { get; set; }

        public bool linkFlag { get; set; }

        public bool imageFlag { get; set; }

        public bool publicFlag { get; set; }

        public bool readOnlyFlag { get; set; }

        public string m_Type { get; set; }
        public string m_TypeItemId { get; set; }

        public string m_TypeDesc { get; set; }

        /// <summary>
        /// Joins title with the extension taken from the last dot in fileName, e.g. title "Q3" and
        /// fileName "report.v2.pdf" give "Q3.pdf"; with no dot in fileName it returns title alone.
        /// </summary>
        public string m_DstFileName
        {
            get
            {
                string ks = fileName;
                int i = ks.LastIndexOf('.');

                if(i == -1)
                return title;

                return title + ks.Substring(i);
            }

            // The setter discards its value, so a FromJson write to this key has no effect.
            set
            {
            }
        }
    }

    public class SysMember : BasicObject
    {
        public int id { get; set; }
        public string firstName { get; set; }
        public string lastName { get; set; }
        public string officeEmail { get; set; }
    }

    public class HostedSetup : BasicObject
    {
        public int id { get; set; }
        public int screenId { get; set; }
        public string description { get; set; }
        public string origin { get; set; }
        public string url { get; set; }
        public int podHeight { get; set; }
        public string type { get; set; }
        public bool disabledFlag { get; set; }
        public string createdBy { get; set; }
        /// <summary>
        /// Kept as text, so FromJson stores the raw string and does no date parsing.
        /// </summary>
        public string dateCreated { get; set; }
    }

    public class CWMenuEntryLocation : BasicObject
    {
        public long id { get; set; }

        public string name { get; set; }
    }

    public class CWMenuEntry : BasicObject
    {
        public long id { get; set; }

        /// <summary>
        /// Filled by a recursive FromJson call when the key holds a nested dictionary.
        /// </summary>
        public CWMenuEntryLocation menuLocation { get; set; }

        public string caption { get; set; }

        public string link { get; set; }

        public bool newWindowFlag { get; set; }

        public string origin { get; set; }

        public bool addAllLocations { get; set; }

        public bool removeAllLocations{ get; set; }


    }

    public class UserDefinedFields : BasicObject
    {
         /// <summary>
         /// Int properties receive JSON whole numbers that arrive boxed as long, narrowed by
         /// FromJson.
         /// </summary>
         public int id { get; set; }

         public int podId { get; set; }

         public string caption { get; set; }

         public int sequenceNumber { get; set; }

         public string helpText { get; set; }

         public string fieldTypeIdentifier { get; set; }

         public int numberDecimals { get; set; }

         public string entryTypeIdentifier { get; set; }

         public bool requiredFlag { get; set; }

         public bool displayOnScreenFlag { get; set; }

         public bool readOnlyFlag { get; set; }

         public bool listViewFlag { get; set; }

         public string buttonUrl { get; set; }

         public bool addAllBusinessUnits { get; set; }

         public bool addAllLocations { get; set; }

         public bool removeAllBusinessUnits { get; set; }

         public bool removeAllLocations { get; set; }

         /// <summary>
         /// Stored as the raw string, like HostedSetup.dateCreated.
         /// </summary>
         public string dateCreated { get; set; }

        
    }

    public class CWContact : BasicObject
    {
        public string firstName { get; set; }
        public string lastName { get; set; }
        public int id { get; set; }
    }


    public class DefContact : BasicObject
    {
        public long id { get; set; }
    }

    public class CWTicket : BasicObject
    {
        public long id { get; set; }

        public string summary { get; set; }


    }

    public class CWCompany : BasicObject
    {
        public long id { get; set; }

        public string identifier { get; set; }

        public string name { get; set; }

        public string addressLine1 { get; set; }

        public string addressLine2 { get; set; }

        public string city { get; set; }

        public string state { get; set; }

        public string zip { get; set; }

        public string country { get; set; }

        public string phoneNumber { get; set; }

        public string faxNumber { get; set; }

        /// <summary>
        /// A long property takes the boxed long value directly, with no narrowing.
        /// </summary>
        public long defaultContactId { get; set; }


    }

    
    // Agreements for Product
    public class CW_AgreementType : BasicObject
    {
        public long id { get; set; }

        public string name { get; set; }
    }

    public class CW_ProductType : BasicObject
    {
        public long id { get; set; }

        public string name { get; set; }
    }

    public class CW_CompanyRef : BasicObject
    {
        public long id { get; set; }

        public string identifier { get; set; }

        public string name { get; set; }


    }
    
    public class CW_Agreement : BasicObject
    {
        public long id { get; set; }

        public string name { get; set; } 

        /// <summary>
        /// Both references are rebuilt from nested dictionaries under the "type" and "company"
        /// keys.
        /// </summary>
        public CW_AgreementType type { get; set; }
        
        public CW_CompanyRef company { get; set; }
    }

    public class IvItemRef : BasicObject
    {
        public long id { get; set; }

        public string identifier { get; set; }


    }

    public class CW_AgreementAddition : BasicObject
    {
        public long id { get; set; }

        public IvItemRef product { get; set; }

        /// <summary>
        /// FromJson accepts a whole number boxed as long here as well as a double, e.g. 3L becomes
        /// 3.0.
        /// </summary>
        public double quantity { get; set; }

        /// <summary>
        /// The key must match this capitalised name, unlike the other camel-case properties.
        /// </summary>
        public long AgreementId { get; set; }
    }

    
    
    /// <summary>
    /// Because this type is not a BasicObject, FromJson leaves CW_Product.entityType unfilled, and
    /// ToString prints it with the default object text.
    /// </summary>
    public class EntityTypeRef
    {
        public long id { get; set; }

        public string name { get; set; }
    }
    public class CatalogItemRef : BasicObject
    {
        public long id { get; set; }

        public string identifier { get; set; }

    }

    public class CW_Product : BasicObject
    {
        public long id { get; set; }

        /// <summary>
        /// Built from the nested "catalogItem" dictionary through a recursive FromJson call.
        /// </summary>
        public CatalogItemRef catalogItem { get; set; }

        public string description { get; set; }

        public EntityTypeRef entityType { get; set; }
    }

    public class CW_CatalogItem : BasicObject
    {
        public long id { get; set; }

        public string identifier { get; set; }


        /// <summary>
        /// Filled from the nested "type" dictionary in the same way as the other references.
        /// </summary>
        public CW_ProductType type { get; set; }

        
    }
}
