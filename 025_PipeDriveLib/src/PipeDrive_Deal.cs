/*
 * Defines the JSON shapes used for deals. Deal, Deal_Found and the nested user and person objects
 * are response models, while Deal_4Add and Deal_4UpdateStage are the request bodies PipeDrive
 * sends to create deals and move them between stages. Result wrappers put either one deal or an
 * array in data. Custom fields use Newtonsoft.Json JsonProperty attributes, so the readable C#
 * name stays local and the wire key is the PropertyName. Deal_4Add keeps its time as a DateTime
 * behind a string property so the outgoing format is fixed.
 */
using System;
using WelreTor;


namespace PipeDriveLib
{
    /// <summary>
    /// Deal.user_id deserializes into this nested object, unlike Deal_Found.user_id, which is a
    /// plain long.
    /// </summary>
    public class Embed_User : BasicObject
    {
        public long id { get; set; }
        public string name { get; set; }
        public string email { get; set; }
        public bool active_flag { get; set; }
        public long value { get; set; }
    }

    /// <summary>
    /// Nested person object in Deal.person_id; email and phone are arrays, so one person can carry
    /// several of each.
    /// </summary>
    public class Embed_Person : BasicObject
    {
        public string name { get; set; }
        public Embed_Email[] email { get; set; }
        public Embed_Phone[] phone { get; set; }
        public long value { get; set; }
    }

    /// <summary>
    /// Full deal as returned by the single and list deal requests. User, person and organization
    /// arrive as nested objects, while stage and pipeline are plain ids.
    /// </summary>
    public class Deal : BasicObject 
    {

       public long id{ get; set; }
       public Embed_User user_id{ get; set; }
       public Embed_Person person_id{ get; set; }
       public Embed_Org org_id{ get; set; }
       public long stage_id{ get; set; }
       public string title{ get; set; }
       
       /// <summary>
       /// value is a long on responses but a string in Deal_4Add, which is why AddDeal calls
       /// ToString on its long before sending.
       /// </summary>
       public long value{ get; set; }
       public string currency{ get; set; }
       public DateTime add_time{ get; set; }
       public DateTime update_time{ get; set; }
       public DateTime stage_change_time{ get; set; }
       public bool active{ get; set; }
       public bool deleted{ get; set; }
       public string status{ get; set; }
       public long visible_to{ get; set; }
       public DateTime close_time{ get; set; }
       public long pipeline_id{ get; set; }
       public DateTime won_time{ get; set; }
       public long products_count{ get; set; }
       public long files_count{ get; set; }
       public long notes_count{ get; set; }
       public long followers_count{ get; set; }
       public long email_messages_count{ get; set; }
       public long activities_count{ get; set; }
       public long done_activities_count{ get; set; }
       public long undone_activities_count{ get; set; }
       public long reference_activities_count{ get; set; }
       public long participants_count{ get; set; }
       public DateTime expected_close_date{ get; set; }
       public long stage_order_nr{ get; set; }
       public string person_name{ get; set; }
       public string org_name{ get; set; }
       public string formatted_value{ get; set; }
       public long weighted_value{ get; set; }
       public string formatted_weighted_value{ get; set; }
       public string owner_name{ get; set; }
       public string cc_email{ get; set; }

        /// <summary>
        /// Only these two custom fields are read back on responses; the other keys that Deal_4Add
        /// sends have no property here.
        /// </summary>
        [Newtonsoft.Json.JsonPropertyAttribute(PropertyName = "9c8d0d449e4632eda7d8e1354ed6bad0f10c8c63")]
        public string FieldApiKey_TallanorDealId_9c8d0d449e4632eda7d8e1354ed6bad0f10c8c63 { get; set; }

        [Newtonsoft.Json.JsonPropertyAttribute(PropertyName = "a1ab80d4d06abf10cc5d7a74b9c96877b784c707")]
        public string FieldApiKey_DeploymentSize_a1ab80d4d06abf10cc5d7a74b9c96877b784c707 { get; set; }
    }

    /// <summary>
    /// Body for the deal POST. person_id and org_id must come from earlier create calls, as
    /// AddPerson supplies them in PipeDrive.
    /// </summary>
    public class Deal_4Add : BasicObject
    {
        public string title { get; set; }
        public string value { get; set; }
        public long person_id { get; set; }
        public long org_id { get; set; }
        public long stage_id { get; set; }

        /// <summary>
        /// Starts at the current UTC time, so a deal whose add_time is never set still sends a
        /// time.
        /// </summary>
        private DateTime m_add_time = DateTime.UtcNow;
        public string add_time
        {
            // Always sent as yyyy-MM-dd HH:mm:ss with a 24-hour clock, so 2:05 PM goes out as
            // 14:05:00.
            get { return m_add_time.ToString("yyyy-MM-dd HH:mm:ss"); }
            // TryParse uses the current culture. A string it cannot parse sets the field to
            // DateTime.MinValue, so the getter then returns that formatted minimum instead of the
            // UTC default.
            set { DateTime.TryParse(value, out m_add_time); }
        }

        /// <summary>
        /// Each C# name joins a readable label to the key, and PropertyName makes the bare key the
        /// JSON name on the wire.
        /// </summary>
        [Newtonsoft.Json.JsonPropertyAttribute(PropertyName = "9c8d0d449e4632eda7d8e1354ed6bad0f10c8c63")]
        public string FieldApiKey_TallanorDealId_9c8d0d449e4632eda7d8e1354ed6bad0f10c8c63 { get; set; }

        [Newtonsoft.Json.JsonPropertyAttribute(PropertyName = "8d52fa353952598dce308a341000b927d4c61a06")]
        public string FieldApiKey_PpAcctZone_8d52fa353952598dce308a341000b927d4c61a06 { get; set; }

        [Newtonsoft.Json.JsonPropertyAttribute(PropertyName = "a1ab80d4d06abf10cc5d7a74b9c96877b784c707")]
        public string FieldApiKey_DeploymentSize_a1ab80d4d06abf10cc5d7a74b9c96877b784c707 { get; set; }

        [Newtonsoft.Json.JsonPropertyAttribute(PropertyName = "c185ed3a06f6606d990c20218dc007da1bf6b2f0")]
        public string FieldApiKey_PpAgentEmail_c185ed3a06f6606d990c20218dc007da1bf6b2f0 { get; set; }

        [Newtonsoft.Json.JsonPropertyAttribute(PropertyName = "ff89abb989c6eaa73040094db0f67a1659b064b2")]
        public string FieldApiKey_WebPageLeadingtoSignup_ff89abb989c6eaa73040094db0f67a1659b064b2 { get; set; }

        [Newtonsoft.Json.JsonPropertyAttribute(PropertyName = "457135fa48980f3c0481b0af34eb48076786f0ac")]
        public string FieldApiKey_GoogleAnalyticsClientID_457135fa48980f3c0481b0af34eb48076786f0ac { get; set; }

        [Newtonsoft.Json.JsonPropertyAttribute(PropertyName = "4d3eb5f6a57a9bead5fc66607bb7d25f3d5d4411")]
        public string FieldApiKey_TallanorPromoCode_4d3eb5f6a57a9bead5fc66607bb7d25f3d5d4411 { get; set; }

        /// <summary>
        /// Marketing cookie fields: only AddLannolixDeal writes them, and only when the matching
        /// input is neither null nor empty.
        /// </summary>
        [Newtonsoft.Json.JsonPropertyAttribute(PropertyName = "a5cfb5754b088b8f0fb9a845b4dab03b5b7ffbc3")]
        public string FieldApiKey_mkt_gclid_a5cfb5754b088b8f0fb9a845b4dab03b5b7ffbc3 { get; set; }

        [Newtonsoft.Json.JsonPropertyAttribute(PropertyName = "0f73b8018f3f6f8754897d099bebd5b3cb4d19ca")]
        public string FieldApiKey_mkt_utm_source_0f73b8018f3f6f8754897d099bebd5b3cb4d19ca { get; set; }

        [Newtonsoft.Json.JsonPropertyAttribute(PropertyName = "f5ab5836d4353c1c5c165f6ecad78a8d1dd55559")]
        public string FieldApiKey_mkt_utm_medium_f5ab5836d4353c1c5c165f6ecad78a8d1dd55559 { get; set; }

        [Newtonsoft.Json.JsonPropertyAttribute(PropertyName = "2197173b7ea19555af887906f6a69be938ecce5c")]
        public string FieldApiKey_mkt_utm_campaign_2197173b7ea19555af887906f6a69be938ecce5c { get; set; }

        [Newtonsoft.Json.JsonPropertyAttribute(PropertyName = "bf2321893bc0948c0853def7b346f4da64ea9405")]
        public string FieldApiKey_mkt_utm_term_bf2321893bc0948c0853def7b346f4da64ea9405 { get; set; }

        [Newtonsoft.Json.JsonPropertyAttribute(PropertyName = "7b9dbaae7c85435d64922240ea7bef27391fa805")]
        public string FieldApiKey_mkt_utm_content_7b9dbaae7c85435d64922240ea7bef27391fa805 { get; set; }
    }

    /// <summary>
    /// Body for the PUT in UpdateDealStage; it carries nothing but the deal id and the new stage
    /// id.
    /// </summary>
    public class Deal_4UpdateStage : BasicObject
    {
        public long id { get; set; }
        public long stage_id { get; set; }
    }


    /// <summary>
    /// Row shape of the deals find route: user, person and organization arrive as plain ids with
    /// separate name fields, and visible_to is a string here, unlike Deal.
    /// </summary>
    public class Deal_Found : BasicObject
    {
        public long id { get; set; }
        public string title { get; set; }
        public long user_id { get; set; }
        public string visible_to { get; set; }
        public string status{ get; set; }
        public long value { get; set; }
        public string currency { get; set; }
        public string person_name { get; set; }
        public long person_id { get; set; }
        public string organization_name { get; set; }
        public long organization_id { get; set; }
        public string formatted_value{ get; set; }
        public string cc_email { get; set; }
    }

    /// <summary>
    /// Result wrappers: success comes from Result and PipeDrive checks it before reading data; data
    /// is an array for list and find calls and a single Deal for single-deal calls.
    /// </summary>
    public class AllDealsResult : Result
    {
        public Deal[] data { get; set; }

    }

    public class AllDealsFoundResult : Result
    {
        public Deal_Found[] data { get; set; }

    }

    public class SingleDealResult : Result
    {
        public Deal data { get; set; }
    }
}
