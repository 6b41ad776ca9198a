/*
 * Declares the enums that name document kinds, HTTP request verbs and response formats as fixed
 * sets for the rest of the namespace.
 */
using System.Web;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Security.Policy;
using System.Security.Cryptography;
using System.Xml.Serialization;

namespace WelreTor
{
    /// <summary>
    /// Agreement is pinned to 0 and each later member counts up by one, so inserting or reordering
    /// members changes their numeric values.
    /// </summary>
    public enum DocumentType {Agreement = 0, Contact, Company, Configuration, Expense, Opportunity, Project, PurchaseOrder, SalesOrder, ServiceTemplate, Service, Ticket};
    public enum RequestType { GET, POST, PUT, DELETE, PATCH};
    public enum ResponseType { JSON, XML, TEXT};
}
