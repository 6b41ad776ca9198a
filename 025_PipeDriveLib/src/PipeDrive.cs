/*
 * Wraps a REST API for deals, notes, organizations, persons, pipelines, stages and users on top of
 * JsonClientLibBase. Every URL is ApiEndPoint plus an endpoint name plus a query string ending in
 * api_token from ApiKey, and it goes to RequestService with a verb, an optional JSON body and a
 * result type. Reads are single GETs. Creating a deal is a chain: AddDeal and its variants call
 * AddPerson, which first calls AddOrganization, and the new ids go into the deal body. Only a
 * successful deal POST is followed by AddNote, and a failure at an earlier step comes back as a
 * result with success false and no data.
 */
using System;
using WelreTor;

using Newtonsoft.Json;


namespace PipeDriveLib
{
    /// <summary>
    /// Holds no state beyond the inherited ApiKey and the public endpoint names below. ApiEndPoint
    /// is read here but never set, and endpoint names are appended to it with no slash, so it must
    /// already end in a path separator.
    /// </summary>
    public class PipeDrive : JsonClientLibBase
    {

        /// <summary>
        /// Public, writable path segments: changing one redirects every call of its region, e.g.
        /// DealEndPoint feeds the list, find, single, add and stage-update URLs alike.
        /// </summary>
        public string DealEndPoint = "deals";
        public string NoteEndPoint = "notes";
        public string OrganizationEndPoint = "organizations";
        public string PersonEndPoint = "persons";

        /// <summary>
        /// StageEndPoint serves both the per-pipeline stage list and the single-stage lookup;
        /// PipeLineEndPoint and UserEndPoint each serve their own region.
        /// </summary>
        public string PipeLineEndPoint = "pipelines";
        public string StageEndPoint = "stages";
        public string UserEndPoint = "users";



        #region Deals
        /// <summary>
        /// Deal list URL with an offset: with start 0 it yields ApiEndPoint +
        /// "deals?start=0&amp;api_token=" + key.
        /// </summary>
        private string Deals_GetUrl(long start)
        {
            return this.ApiEndPoint + this.DealEndPoint + "?start=" + start + "&api_token=" + this.ApiKey;
        }

        /// <summary>
        /// The term is appended exactly as given, so the caller must pass a value that is already
        /// valid inside a query string.
        /// </summary>
        private string Deals_GetFindUrl(string TallanorId)
        {
            return this.ApiEndPoint + this.DealEndPoint + "/find?term=" + TallanorId + "&api_token=" +  this.ApiKey;
        }

        /// <summary>
        /// Same base as the list URL but without start; used as the POST target for every new deal.
        /// </summary>
        private string Deals_GetAddUrl()
        {
            return this.ApiEndPoint + this.DealEndPoint + "?api_token=" + this.ApiKey;
        }

        
        /// <summary>
        /// Sends one request at offset 0; whatever the server returns for that offset is
        /// deserialized into AllDealsResult.
        /// </summary>
        public AllDealsResult GetAllDeals()
        {

            string url = Deals_GetUrl(0);
            return RequestService<AllDealsResult>(url, JsonClientLibBase.RequestType.GET, null, true, JsonClientLibBase.ResponseType.JSON);
        }

        /// <summary>
        /// Uses the deals find route, whose rows deserialize into Deal_Found, a smaller shape than
        /// Deal.
        /// </summary>
        public AllDealsFoundResult GetAllDealsByTallanorId(string TallanorId)
        {

            string url = Deals_GetFindUrl(TallanorId);
            return RequestService<AllDealsFoundResult>(url, JsonClientLibBase.RequestType.GET, null, true, JsonClientLibBase.ResponseType.JSON);
        }


        /// <summary>
        /// Path form deals/{id}: id 15 gives ApiEndPoint + "deals/15?api_token=" + key.
        /// </summary>
        public SingleDealResult GetDealById(long id)
        {
            string url = this.ApiEndPoint + this.DealEndPoint + "/" + id + "?api_token=" + this.ApiKey;
            return RequestService<SingleDealResult>(url, JsonClientLibBase.RequestType.GET, null, true, JsonClientLibBase.ResponseType.JSON);
        }
        /// <summary>
        /// The numeric value of a member is what goes out as stage_id; the AddDeal overloads start
        /// deals at REGISTRATION, and UpdateDealStage can move a deal to any member.
        /// </summary>
        public enum NEWSTAGE
        {
            REGISTRATION = 6,
            DEMO = 7,
            INSTALL_NEED_HELP = 8,
            INSTALL_GCEREADY =9,
            LICENSED = 10
        }

        /// <summary>
        /// PUTs to the deal's own URL with a body holding only id and stage_id, so no other deal
        /// field is part of the request; DEMO, for example, is sent as stage_id 7.
        /// </summary>
        public SingleDealResult UpdateDealStage(long deal_id, NEWSTAGE stage_id)
        {
            string url = this.ApiEndPoint + this.DealEndPoint + "/" + deal_id + "?api_token=" + this.ApiKey;
            Deal_4UpdateStage updatedealstage = new Deal_4UpdateStage();
            updatedealstage.id = deal_id;
            updatedealstage.stage_id = (long)stage_id;
    
            return RequestService<SingleDealResult>(url, JsonClientLibBase.RequestType.PUT, updatedealstage.ToJsonString(), true, JsonClientLibBase.ResponseType.JSON);
        }

        /// <summary>
        /// Cast to long and written as a string into the deployment-size custom field, so
        /// USER201_500 goes out as "9".
        /// </summary>
        public enum DEPLOYMENTSIZE
        {
              UNDER100  =   7
            , USER101_200 = 8
            , USER201_500 = 9
            , USER501_2000 = 10
            , USER2001_5000 = 11
            , USER5000 = 12

        }

        /// <summary>
        /// Zones 1, 2 and 3 each get their own agent address; any other id, including 0 or a
        /// negative one, keeps the default set first.
        /// </summary>
        private static string GetAgentEmailByZoneId(long zoneId)
        {
            string sAgentEmail = "newsletter@company.example";

            if (zoneId == 1)
                sAgentEmail = "agent1@company.example";
            else if (zoneId == 2)
                sAgentEmail = "agent2@company.example";
            else if (zoneId == 3)
                sAgentEmail = "agent3@company.example";

            return sAgentEmail;
        }

        /// <summary>
        /// Creates the organization and person through AddPerson, posts the deal linked to both at
        /// stage REGISTRATION, then attaches message as a note. With country "DE", companyname
        /// "Acme" and partnerid "42" the title is "DE - Acme - 42". The note's own result is not
        /// checked, so the return value reports the deal POST only. The organization and person
        /// already created stay in place if the deal POST fails.
        /// </summary>
        public SingleDealResult AddDeal(string companyname, string contactname, string phone, string email, string partnerid, DateTime addtime, long value, string message, string country, DEPLOYMENTSIZE deployment, long zoneId, string webPageReferer, string googleClientId, string PromoCode)
        {


            SinglePersonResult resp = AddPerson(companyname, contactname, phone, email, partnerid, addtime);
            // A failed person step yields a fresh result with success false and data left null, so
            // callers must check success before reading data.
            if (resp.success == false)
            {
                SingleDealResult failedResult = new SingleDealResult();
                failedResult.success = false;
                return failedResult;
            }
            Deal_4Add add = new Deal_4Add();
            add.title = country + " - " + companyname + " - " + partnerid;
            // The organization id is read from the org reference nested in the created person's
            // data, not from the AddOrganization result directly.
            add.person_id = resp.data.id;
            add.org_id = resp.data.org_id.value;
            add.stage_id = (long)NEWSTAGE.REGISTRATION;
            // addtime is turned into a string in the current culture and parsed back by the
            // Deal_4Add setter, which then sends it as yyyy-MM-dd HH:mm:ss.
            add.add_time = addtime.ToString();
            add.value = value.ToString();
            // These properties carry JsonProperty names, so each is sent under its custom-field
            // key rather than under its C# name.
            add.FieldApiKey_TallanorDealId_9c8d0d449e4632eda7d8e1354ed6bad0f10c8c63 = partnerid;
            add.FieldApiKey_DeploymentSize_a1ab80d4d06abf10cc5d7a74b9c96877b784c707 = ((long)deployment).ToString();
            // The zone field is "zone" plus the number, so zoneId 3 gives "zone3"; the same id
            // picks the agent email below.
            add.FieldApiKey_PpAcctZone_8d52fa353952598dce308a341000b927d4c61a06 = "zone" + zoneId;
            // agent email
            var sAgentEmail = GetAgentEmailByZoneId(zoneId);
            add.FieldApiKey_PpAgentEmail_c185ed3a06f6606d990c20218dc007da1bf6b2f0 = sAgentEmail;

            // Optional inputs are copied only when they are neither null nor empty; otherwise the
            // property keeps its default null.
            if (!string.IsNullOrEmpty(webPageReferer))
              add.FieldApiKey_WebPageLeadingtoSignup_ff89abb989c6eaa73040094db0f67a1659b064b2 = webPageReferer;

            if (!string.IsNullOrEmpty(googleClientId))
                add.FieldApiKey_GoogleAnalyticsClientID_457135fa48980f3c0481b0af34eb48076786f0ac = googleClientId;

            if (!string.IsNullOrEmpty(PromoCode))
                add.FieldApiKey_TallanorPromoCode_4d3eb5f6a57a9bead5fc66607bb7d25f3d5d4411 = PromoCode;

            SingleDealResult result = RequestService<SingleDealResult>(Deals_GetAddUrl(), JsonClientLibBase.RequestType.POST, add.ToJsonString(), true, JsonClientLibBase.ResponseType.JSON);
            if (result.success)
            {
                // The note needs the new deal id, so it can only be added after the deal POST has
                // succeeded.
                AddNote(message, result.data.id);
            }
            return result;

        }

        /// <summary>
        /// Overload without referer, client id and promo code: it passes null for each, so none of
        /// those three fields is set on the deal.
        /// </summary>
        public SingleDealResult AddDeal(string companyname, string contactname, string phone, string email, string partnerid, DateTime addtime, long value, string message, string country, DEPLOYMENTSIZE deployment, long zoneId)
        {
            return AddDeal(companyname, contactname, phone, email, partnerid, addtime, value, message, country, deployment, zoneId, null, null, null);
        }


        /// <summary>
        /// Same chain as AddDeal with three differences. The stage is the fixed id 71 rather than a
        /// NEWSTAGE member. The zone field is the constant "lannolix", while zoneId still selects
        /// the agent email. Six marketing cookie values are also copied into their own custom
        /// fields when non-empty.
        /// </summary>
        public SingleDealResult AddLannolixDeal(string companyname, string contactname, string phone, string email, string partnerid, DateTime addtime, long value, string message, string country, DEPLOYMENTSIZE deployment, long zoneId, string webPageReferer, string googleClientId, string PromoCode
            , string cookie_gclid
            , string cookie_utm_source
            , string cookie_utm_medium
            , string cookie_utm_campaign
            , string cookie_utm_term
            , string cookie_utm_content)
        {


            SinglePersonResult resp = AddPerson(companyname, contactname, phone, email, partnerid, addtime);
            if (resp.success == false)
            {
                SingleDealResult failedResult = new SingleDealResult();
                failedResult.success = false;
                return failedResult;
            }
            Deal_4Add add = new Deal_4Add();
            add.title = country + " - " + companyname + " - " + partnerid;
            add.person_id = resp.data.id;
            add.org_id = resp.data.org_id.value;
            add.stage_id = 71;// Lannolix Reg;
            add.add_time = addtime.ToString();
            add.value = value.ToString();
            add.FieldApiKey_TallanorDealId_9c8d0d449e4632eda7d8e1354ed6bad0f10c8c63 = partnerid;
            add.FieldApiKey_DeploymentSize_a1ab80d4d06abf10cc5d7a74b9c96877b784c707 = ((long)deployment).ToString();
            add.FieldApiKey_PpAcctZone_8d52fa353952598dce308a341000b927d4c61a06 = "lannolix";
            // agent email
            var sAgentEmail = GetAgentEmailByZoneId(zoneId);
            add.FieldApiKey_PpAgentEmail_c185ed3a06f6606d990c20218dc007da1bf6b2f0 = sAgentEmail;

            if (!string.IsNullOrEmpty(webPageReferer))
                add.FieldApiKey_WebPageLeadingtoSignup_ff89abb989c6eaa73040094db0f67a1659b064b2 = webPageReferer;

            if (!string.IsNullOrEmpty(googleClientId))
                add.FieldApiKey_GoogleAnalyticsClientID_457135fa48980f3c0481b0af34eb48076786f0ac = googleClientId;

            if (!string.IsNullOrEmpty(PromoCode))
                add.FieldApiKey_TallanorPromoCode_4d3eb5f6a57a9bead5fc66607bb7d25f3d5d4411 = PromoCode;

            // Each cookie check writes a different property, so the checks are independent and
            // their order does not matter.
            if (!string.IsNullOrEmpty(cookie_gclid))
                add.FieldApiKey_mkt_gclid_a5cfb5754b088b8f0fb9a845b4dab03b5b7ffbc3 = cookie_gclid;

            if (!string.IsNullOrEmpty(cookie_utm_term))
                add.FieldApiKey_mkt_utm_term_bf2321893bc0948c0853def7b346f4da64ea9405 = cookie_utm_term;

            if (!string.IsNullOrEmpty(cookie_utm_content))
                add.FieldApiKey_mkt_utm_content_7b9dbaae7c85435d64922240ea7bef27391fa805 = cookie_utm_content;

            if (!string.IsNullOrEmpty(cookie_utm_campaign))
                add.FieldApiKey_mkt_utm_campaign_2197173b7ea19555af887906f6a69be938ecce5c = cookie_utm_campaign;

            if (!string.IsNullOrEmpty(cookie_utm_medium))
                add.FieldApiKey_mkt_utm_medium_f5ab5836d4353c1c5c165f6ecad78a8d1dd55559 = cookie_utm_medium;

            if (!string.IsNullOrEmpty(cookie_utm_source))
                add.FieldApiKey_mkt_utm_source_0f73b8018f3f6f8754897d099bebd5b3cb4d19ca = cookie_utm_source;


            SingleDealResult result = RequestService<SingleDealResult>(Deals_GetAddUrl(), JsonClientLibBase.RequestType.POST, add.ToJsonString(), true, JsonClientLibBase.ResponseType.JSON);
            if (result.success)
            {
                AddNote(message, result.data.id);
            }
            return result;

        }

        /// <summary>
        /// Channel variant: same person, deal and note chain at stage 71, but the zone field holds
        /// resellerName and the agent email is agentEmail as given. There is no zone lookup, no
        /// emptiness check on these two, and no tracking or cookie fields.
        /// </summary>
        public SingleDealResult AddLannolixDealFromChannel(string companyname, string contactname, string phone, string email, string partnerid, DateTime addtime, long value, string message, string country, DEPLOYMENTSIZE deployment                                                                                                                            , string agentEmail, string resellerName)
        {


            SinglePersonResult resp = AddPerson(companyname, contactname, phone, email, partnerid, addtime);
            if (resp.success == false)
            {
                SingleDealResult failedResult = new SingleDealResult();
                failedResult.success = false;
                return failedResult;
            }
            Deal_4Add add = new Deal_4Add();
            add.title = country + " - " + companyname + " - " + partnerid;
            add.person_id = resp.data.id;
            add.org_id = resp.data.org_id.value;
            add.stage_id = 71;// Lannolix Reg;
            add.add_time = addtime.ToString();
            add.value = value.ToString();
            add.FieldApiKey_TallanorDealId_9c8d0d449e4632eda7d8e1354ed6bad0f10c8c63 = partnerid;
            add.FieldApiKey_DeploymentSize_a1ab80d4d06abf10cc5d7a74b9c96877b784c707 = ((long)deployment).ToString();
            // agent email


            add.FieldApiKey_PpAcctZone_8d52fa353952598dce308a341000b927d4c61a06 = resellerName;
            add.FieldApiKey_PpAgentEmail_c185ed3a06f6606d990c20218dc007da1bf6b2f0 = agentEmail;


            SingleDealResult result = RequestService<SingleDealResult>(Deals_GetAddUrl(), JsonClientLibBase.RequestType.POST, add.ToJsonString(), true, JsonClientLibBase.ResponseType.JSON);
            if (result.success)
            {
                AddNote(message, result.data.id);
            }
            return result;

        }
        #endregion

        #region Notes
        /// <summary>
        /// Notes list URL with a start offset, built the same way as Deals_GetUrl.
        /// </summary>
        private string Notes_GetUrl(long start)
        {
            return this.ApiEndPoint + this.NoteEndPoint + "?start=" + start + "&api_token=" + this.ApiKey;
        }
        private string Notes_GetAddUrl()
        {
            return this.ApiEndPoint + this.NoteEndPoint + "?api_token=" + this.ApiKey;
        }

        /// <summary>
        /// Posts a body holding only deal_id and content. The AddDeal family calls it after
        /// creating a deal, and it can also be called alone for any existing deal id.
        /// </summary>
        public SingleNoteResult AddNote(string message, long deal_id)
        {

            Note_4Add2Deal note = new Note_4Add2Deal();
            note.deal_id = deal_id;
            note.content = message;

            return RequestService<SingleNoteResult>(Notes_GetAddUrl(), JsonClientLibBase.RequestType.POST, note.ToJsonString(), true, JsonClientLibBase.ResponseType.JSON);
        }

        public AllNotesResult GetNotesByDealId(long deal_id)
        {
            // Filters notes through the deal_id query parameter rather than through a path
            // segment.
            string url = this.ApiEndPoint + this.NoteEndPoint + "?deal_id=" + deal_id + "&api_token=" + this.ApiKey;
            return RequestService<AllNotesResult>(url, JsonClientLibBase.RequestType.GET, null, true, JsonClientLibBase.ResponseType.JSON);
        }


        #endregion
        #region Organizations
        private string Organizations_GetUrl(long start)
        {
            return this.ApiEndPoint + this.OrganizationEndPoint + "?start=" + start + "&api_token="  + this.ApiKey;
        }

        private string Organizations_GetAddUrl()
        {
            return this.ApiEndPoint + this.OrganizationEndPoint + "?api_token="  + this.ApiKey;
        }

        public AllOrganizationsResult GetAllOrganizations()
        {
            string url = Organizations_GetUrl(0);
            return RequestService<AllOrganizationsResult>(url, JsonClientLibBase.RequestType.GET, null, true, JsonClientLibBase.ResponseType.JSON);
        }

        /// <summary>
        /// Only name and add_time are set, and the body is serialized with JavaScriptSerializer,
        /// whereas the other POSTs in this class use ToJsonString on their model.
        /// </summary>
        public SingleOrganizationResult AddOrganization(string companyname, string partnerid, DateTime addtime)
        {
            Organization_4Add add = new Organization_4Add();
            add.name = companyname;
            add.add_time = addtime.ToString();
            string json = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(add);
            return RequestService<SingleOrganizationResult>(Organizations_GetAddUrl(), JsonClientLibBase.RequestType.POST, json, true, JsonClientLibBase.ResponseType.JSON);
        }
        #endregion

        #region Persons
        private string Psersons_GetUrl(long start)
        {
            return this.ApiEndPoint + this.PersonEndPoint + "?start=" + start + "&api_token=" + this.ApiKey;
        }

        private string Persons_GetAddUrl()
        {
            return this.ApiEndPoint + this.PersonEndPoint + "?api_token=" + this.ApiKey;
        }

        public AllPersonsResult GetAllPersons()
        {
            string url = Psersons_GetUrl(0);
            return RequestService<AllPersonsResult>(url, JsonClientLibBase.RequestType.GET, null, true, JsonClientLibBase.ResponseType.JSON);
        }

        /// <summary>
        /// The organization is created first because the person must carry its id in org_id. If
        /// that step fails, a new result with success false is returned before any person request
        /// is sent.
        /// </summary>
        public SinglePersonResult AddPerson(string companyname, string contactname, string phone, string email, string partnerid, DateTime addtime)
        {
            Person_4Add person = new Person_4Add();

            SingleOrganizationResult resp = AddOrganization(companyname, partnerid, addtime);
            if (resp.success == false)
            {
            
                SinglePersonResult failedResult = new SinglePersonResult();
                failedResult.success = false;
                return failedResult;
            }

            // Email and phone are attached through helper methods of Person_4Add rather than by
            // direct assignment.
            person.AddSingleEmail(email);
            person.AddSinglePhone(phone);
            person.org_id = resp.data.id;

            person.name = contactname;

           return RequestService<SinglePersonResult>(Persons_GetAddUrl(), JsonClientLibBase.RequestType.POST, person.ToJsonString(), true, JsonClientLibBase.ResponseType.JSON);
        }
        #endregion
        







        #region Basic
        /// <summary>
        /// Sets only the API key, which every URL built afterwards appends as api_token.
        /// </summary>
        public PipeDrive(string _apikey)
        {
            this.ApiKey = _apikey;
        }



        /// <summary>
        /// Generic endpoint?api_token=key form, used where no offset, filter or path id is needed.
        /// </summary>
        private string GetUrl(string endpoint)
        {
            return this.ApiEndPoint + endpoint + "?api_token=" + this.ApiKey;
        }


        public PipelineResult GetAllPipelines()
        {
            string url = GetUrl(this.PipeLineEndPoint);
            return RequestService<PipelineResult>(url, JsonClientLibBase.RequestType.GET, null, true, JsonClientLibBase.ResponseType.JSON);
        }

        public SinglePipelineResult GetPipelineById(long pipelineId)
        {
            // The pipeline id goes in as a path segment: pipelines/{id}.
            string url = this.ApiEndPoint + this.PipeLineEndPoint + "/" + pipelineId + "?api_token=" + this.ApiKey;

            return RequestService<SinglePipelineResult>(url, JsonClientLibBase.RequestType.GET, null, true, JsonClientLibBase.ResponseType.JSON);
        
        }


        /// <summary>
        /// Stages are listed per pipeline through the pipeline_id query parameter; id 1 gives
        /// ApiEndPoint + "stages?pipeline_id=1&amp;api_token=" + key.
        /// </summary>
        private string Stage_GetUrlForPipeline(long pipelineId)
        {
            return this.ApiEndPoint + this.StageEndPoint + "?pipeline_id=" + pipelineId + "&api_token=" + this.ApiKey;
        }

        public StageInPipelineResult GetStagesInPipeline(long pipelineId)
        {
            string url = Stage_GetUrlForPipeline(pipelineId);
            return RequestService<StageInPipelineResult>(url, JsonClientLibBase.RequestType.GET, null, true, JsonClientLibBase.ResponseType.JSON);
        }


        /// <summary>
        /// The stage id goes in as a path segment: stages/{id}.
        /// </summary>
        public StageResult GetStageById(long stageid)
        {
            string url = this.ApiEndPoint + this.StageEndPoint + "/" + stageid + "?api_token=" + this.ApiKey;
            return RequestService<StageResult>(url, JsonClientLibBase.RequestType.GET, null, true, JsonClientLibBase.ResponseType.JSON);
        }


        #endregion


        #region Users
        /// <summary>
        /// No start parameter here, so GetAllUsers sends one request with no offset.
        /// </summary>
        private string Users_GetUrl()
        {
            return this.ApiEndPoint + this.UserEndPoint + "?api_token=" + this.ApiKey;
        }
        public AllUsersResult GetAllUsers()
        {
            string url = Users_GetUrl();
            return RequestService<AllUsersResult>(url, JsonClientLibBase.RequestType.GET, null, true, JsonClientLibBase.ResponseType.JSON);
        }
        #endregion
    }
}
