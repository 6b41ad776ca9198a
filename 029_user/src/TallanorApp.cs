/*
 * Declares an app descriptor with display metadata, configuration page settings, a check for
 * whether a verb is supported on a file, and an Invoke call scoped by domain and user ids.
 * TallanorAppInvokeAction has two values, url_redirect and unknown.
 */
namespace user
{
    public enum TallanorAppInvokeAction
    {
        url_redirect, unknown
    }

    public interface TallanorApp
    {
        string ApplicationId { get; }
        string ApplicationName { get; }
        string ApplicationDescription { get; }
        string ApplicationLogo { get; }
        bool Enabled { get; }
        string EnableCheck { get; }
        string ConfigDisplayMode { get; }
        string ConfigPageUrl { get; }

        bool SupportVerb(string Verb, string File);

        TallanorAppInvokeResponse Invoke(string DomainId, string UserId, string Verb, string File);
    }
}
