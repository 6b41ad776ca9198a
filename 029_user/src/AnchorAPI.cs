using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading;

namespace user
{
	[DataContract]
	public class OAuthTokenAnchor : OAuthToken
	{
		[DataMember]
		public string guid
		{
			get;
			set;
		}
	}

	#region Anchor API Return datatypes
	[DataContract]
	public class AnchorOrg
	{
		[DataMember]
		public long id
		{
			get;
			set;
		}

		[DataMember]
		public string name
		{
			get;
			set;
		}
	}

	[DataContract]
	public class AnchorOrgs
	{
		[DataMember]
		public AnchorOrg[] results;

		[DataMember]
		public long offset
		{
			get;
			set;
		}

		[DataMember]
		public long total
		{
			get;
			set;
		}
	}

	[DataContract]
	public class AnchorPerson
	{
		[DataMember]
		public long id
		{
			get;
			set;
		}

		[DataMember]
		public string email
		{
			get;
			set;
		}

		[DataMember]
		public string first_name
		{
			get;
			set;
		}

		[DataMember]
		public string last_name
		{
			get;
			set;
		}

		/// <summary>
		/// This is nullable because a person may have no root.
		/// </summary>
		[DataMember]
		public long? root_id
		{
			get;
			set;
		}

		[DataMember]
		public long space_quota
		{
			get;
			set;
		}

		[DataMember]
		public long space_usage
		{
			get;
			set;
		}

		[DataMember]
		public long company_id
		{
			get;
			set;
		}
	}

	[DataContract]
	public class AnchorGuest
	{
		[DataMember]
		public long id
		{
			get;
			set;
		}

		[DataMember]
		public string email
		{
			get;
			set;
		}

		[DataMember]
		public string first_name
		{
			get;
			set;
		}

		[DataMember]
		public string last_name
		{
			get;
			set;
		}

		[DataMember]
		public long creator_id
		{
			get;
			set;
		}

		[DataMember]
		public long company_id
		{
			get;
			set;
		}
	}

	[DataContract]
	public class AnchorGroup
	{
		[DataMember]
		public long id
		{
			get;
			set;
		}

		[DataMember]
		public string name
		{
			get;
			set;
		}
	}

	[DataContract]
	public class AnchorFileNode
	{
		[DataMember]
		public string type
		{
			get;
			set;
		}

		[DataMember]
		public long id
		{
			get;
			set;
		}

		[DataMember]
		public long root_id
		{
			get;
			set;
		}

		[DataMember]
		public string path
		{
			get;
			set;
		}

		[DataMember]
		public string created
		{
			get;
			set;
		}

		[DataMember]
		public string modified
		{
			get;
			set;
		}

		[DataMember]
		public long size
		{
			get;
			set;
		}

		[DataMember]
		public bool is_deleted
		{
			get;
			set;
		}

		[DataMember]
		public AnchorFileNode[] children
		{
			get;
			set;
		}
	}

	[DataContract]
	public class AnchorRoot
	{
		[DataMember]
		public long id
		{
			get;
			set;
		}

		[DataMember]
		public string name
		{
			get;
			set;
		}

		[DataMember]
		public string type
		{
			get;
			set;
		}

		[DataMember]
		public string root_type
		{
			get;
			set;
		}

		[DataMember]
		public string path
		{
			get;
			set;
		}

		[DataMember]
		public string space_used_formatted
		{
			get;
			set;
		}

		[DataMember]
		public string hash
		{
			get;
			set;
		}

		[DataMember]
		public long space_used
		{
			get;
			set;
		}

		[DataMember]
		public AnchorFileNode[] children
		{
			get;
			set;
		}
	}

	[DataContract]
	public class AnchorShares
	{
		[DataMember]
		public long offset
		{
			get;
			set;
		}

		[DataMember]
		public long total
		{
			get;
			set;
		}

		[DataMember]
		public AnchorRoot[] results
		{
			get;
			set;
		}
	}

	[DataContract]
	public class AnchorGuestShare
	{
		[DataMember]
		public long id
		{
			get;
			set;
		}

		/// <summary>
		/// Only one of file_id or folder_id is expected to be set, depending on what the share
		/// points to.
		/// </summary>
		[DataMember]
		public long? file_id
		{
			get;
			set;
		}

		[DataMember]
		public long? folder_id
		{
			get;
			set;
		}

		[DataMember]
		public long root_id
		{
			get;
			set;
		}

		[DataMember]
		public string expires
		{
			get;
			set;
		}

		[DataMember]
		public bool? read_access
		{
			get;
			set;
		}

		[DataMember]
		public bool? write_access
		{
			get;
			set;
		}

		[DataMember]
		public bool? delete_access
		{
			get;
			set;
		}
	}

	[DataContract]
	public class AnchorGuestShares
	{
		[DataMember]
		public AnchorGuestShare[] results
		{
			get;
			set;
		}
	}

	[DataContract]
	public class AnchorGroupMembers
	{
		[DataMember]
		public long[] members
		{
			get;
			set;
		}

		[DataMember]
		public long[] members_from_group
		{
			get;
			set;
		}
	}

	/// <summary>
	/// The subscriber response is filled by Parse from the raw text, not by
	/// DataContractJsonSerializer. Each list holds distinct ids.
	/// </summary>
	[DataContract]
	public class AnchorShareSubscribers
	{
		#region Anchor 'Bit' 
		[DataMember]
		public List<long> group_subscribers
		{
			get;
			set;
		}

		[DataMember]
		public List<long> subscribers
		{
			get;
			set;
		}

		#endregion

		/// <summary>
		/// Both lists are replaced before parsing. Afterwards they are never null, but they may be
		/// empty if a tag is missing from s.
		/// </summary>
		public void Parse(string s)
		{
			group_subscribers = new List<long>();
			Parse(s, "group_subscribers", this.group_subscribers);

			subscribers = new List<long>();
			Parse(s, "subscribers", this.subscribers);
		}

		/// <summary>
		/// Scans the raw JSON text by hand instead of deserializing it. Each id is added to dl at
		/// most once, in first-seen order; dd only serves as the seen-set for that check.
		/// </summary>
		private void Parse(string s, string Tag, List<long> dl)
		{
			Dictionary<long, long> dd = new Dictionary<long, long>();

			// Searching for the quoted tag is what keeps the "subscribers" lookup from matching
			// inside "group_subscribers", because the quote sits directly before the word. If the
			// tag is absent, dl is left empty and no error is raised.
			string ss = "\"" + Tag + "\"";
			int i = s.IndexOf(ss);
			if (i == -1) return;
			s = s.Substring(i);
			i = s.IndexOf(":");
			if (i == -1) return;
			s = s.Substring(i + 1);
			// The text is cut off at the next colon, which is taken to mark the start of the
			// following key. This stops the scan from running on into the next property's array.
			// If the tag is the last key, nothing is cut.
			i = s.IndexOf(":");
			if (i != -1)
				s = s.Substring(0, i);
			i = s.IndexOf("[");
			if (i == -1) return;
			s = s.Substring(i + 1);
			// LastIndexOf keeps any nested brackets inside the slice, so an array of pairs such as
			// [[5,1],[9,0]] becomes "[5,1],[9,0" at this point.
			i = s.LastIndexOf("]");
			if (i == -1) return;
			s = s.Substring(0, i);

			// After every bracket and whitespace is stripped, the pairs flatten into one list.
			// Example: "[5,1],[9,0" becomes "5,1,9,0".
			s = s.Replace("\n", "").Replace(" ", "").Replace("]", "").Replace("[", "");

			string[] sa = s.Split(new char[] { '[', ']', ',' });
			// Only the even positions are read, so the first number of each pair is kept and the
			// second is skipped. Example: "5,1,9,0" splits into four items, n = 2, and 5 and 9 are
			// kept. A flat list such as "5,9,12" gives n = 1, so only 5 is read.
			int n = sa.Length / 2;
			for (int j = 0; j < n; j++)
			{
				// Any item that does not parse as a long is skipped silently, and the loop carries
				// on with the next pair.
				try
				{
					long v = long.Parse(sa[j * 2]);
					if (!dd.ContainsKey(v))
					{
						dl.Add(v);
						dd[v] = v;
					}
				}
				catch (Exception)
				{
				}
			}
		}
	}

	// Not in Anchor API, used for parameter passing
	public class CreateFolderSubtaskParams
	{
		public AnchorRoot ar;
		public AnchorFileNode fn;
		public string UserId;
	}

	public class CreateUserStorageMigTasksParams
	{
		public AnchorRoot ar1;
		public SingleUser su;
	}

	[DataContract]
	public class AnchorOrgGuests
	{
		[DataMember]
		public long offset
		{
			get;
			set;
		}

		[DataMember]
		public long total
		{
			get;
			set;
		}

		[DataMember]
		public AnchorGuest[] results
		{
			get;
			set;
		}
	}

	[DataContract]
	public class AnchorOrgGroups
	{
		[DataMember]
		public long offset
		{
			get;
			set;
		}

		[DataMember]
		public long total
		{
			get;
			set;
		}

		[DataMember]
		public AnchorGroup[] results
		{
			get;
			set;
		}
	}

	[DataContract]
	public class AnchorOrgUsers
	{
		[DataMember]
		public long offset
		{
			get;
			set;
		}

		[DataMember]
		public long total
		{
			get;
			set;
		}

		[DataMember]
		public AnchorPerson[] results
		{
			get;
			set;
		}
	}
	#endregion

	/// <summary>
	/// Every Get method returns null on any failure and puts the reason in mLastError. For an HTTP
	/// error that is the response body; otherwise it is the exception message. mLastError is not
	/// cleared when a call succeeds.
	/// </summary>
	public class AnchorClient
	{
		private OAuthTokenAnchor mToken = null;
		private string mEndPoint = null;
		public string mLastError = null;
		private string mUserName = "";
		private string mPassword = "";
		/// <summary>
		/// This lock guards mToken, so a header is never built while ReAuthClient is swapping the
		/// token.
		/// </summary>
		private object mTokenLock = new object();

		public AnchorClient(OAuthTokenAnchor Token, string ep, string User, string Pwd)
		{
			mToken = Token;
			mEndPoint = ep;
			mUserName = User;
			mPassword = Pwd;
		}

		/// <summary>
		/// The new token is written straight into mToken while the lock is held. The OAuthError
		/// result is thrown away, and requests built later use whatever token was stored.
		/// </summary>
		public void ReAuthClient()
		{
			OAuthError oae = null;
			lock (mTokenLock)
			{
				AnchorMgr.RequestToke(mEndPoint, mUserName, mPassword, out mToken, out oae);
			}
		}

		public AnchorOrg GetOrg(long OrgId)
		{
			AnchorOrg anchorOrg = null;
			string completeUrl = mEndPoint + "/api/2/organization/" + OrgId;

			HttpWebRequest webRequest = WebRequest.Create(completeUrl) as HttpWebRequest;
			webRequest.Method = "GET";

			AuthRequest(webRequest);

			try
			{
				using (HttpWebResponse response = webRequest.GetResponse() as HttpWebResponse)
				if (response != null)
				{
					// There's a bug in the version of FW we are using, which doesn't
					// close the output stream when we call Close() - so we have to do this as a work arround
					// We can remove this work-a-round after we convert to a later version of the FW
					StreamReader reader = new StreamReader(response.GetResponseStream());	

					DataContractJsonSerializer deserializer = new DataContractJsonSerializer(typeof(AnchorOrg));
					// The serializer reads the response stream itself. The StreamReader above is
					// never read from.
					anchorOrg = deserializer.ReadObject(response.GetResponseStream()) as AnchorOrg;
					if (anchorOrg != null)
					{
						return (anchorOrg);
					}
				}
			}
			catch (WebException we)
			{
				// The error body is only captured when the exception carries an HTTP response. A
				// timeout or a DNS failure has no response, so mLastError is left unchanged in
				// that case.
				HttpWebResponse webResponse = we.Response as HttpWebResponse;
				if (webResponse != null)
				{
					// There's a bug in the version of FW we are using, which doesn't
					// close the output stream when we call Close() - so we have to do this as a work arround
					// We can remove this work-a-round after we convert to a later version of the FW
					StreamReader reader = new StreamReader(webResponse.GetResponseStream());
					mLastError = reader.ReadToEnd();
				}
			}
			catch (Exception e)
			{
				mLastError = e.Message;
			}
			return null;
		}

		public AnchorPerson GetCurrentPerson()
		{
			AnchorPerson anchorPerson = null;
			string completeUrl = mEndPoint + "/api/2/person";

			HttpWebRequest webRequest = WebRequest.Create(completeUrl) as HttpWebRequest;
			webRequest.Method = "GET";

			AuthRequest(webRequest);

			try
			{
				using (HttpWebResponse response = webRequest.GetResponse() as HttpWebResponse)
				if (response != null)
				{
					// There's a bug in the version of FW we are using, which doesn't
					// close the output stream when we call Close() - so we have to do this as a work arround
					// We can remove this work-a-round after we convert to a later version of the FW
					StreamReader reader = new StreamReader(response.GetResponseStream());

					DataContractJsonSerializer deserializer = new DataContractJsonSerializer(typeof(AnchorPerson));
					anchorPerson = deserializer.ReadObject(response.GetResponseStream()) as AnchorPerson;
					if (anchorPerson != null)
					{
						return (anchorPerson);
					}
				}
			}
			catch (WebException we)
			{
				HttpWebResponse webResponse = we.Response as HttpWebResponse;
				if (webResponse != null)
				{	
					// There's a bug in the version of FW we are using, which doesn't
					// close the output stream when we call Close() - so we have to do this as a work arround
					// We can remove this work-a-round after we convert to a later version of the FW
					StreamReader reader = new StreamReader(webResponse.GetResponseStream());
					mLastError = reader.ReadToEnd();
				}
			}
			catch (Exception e)
			{
				mLastError = e.Message;
			}
			return null;
		}

		/// <summary>
		/// include_from_group=true asks the service to list members reached through groups as well.
		/// </summary>
		public AnchorShareSubscribers GetShareSubscribers(long OrgId, long shareid)
		{
			// The object is created up front but returned only when a response arrives. Every
			// failure path returns null instead.
			AnchorShareSubscribers anchorSubscribers = new AnchorShareSubscribers();
			string completeUrl = mEndPoint + "/api/2/organization/" + OrgId + "/share/" + shareid + "/subscribers?include_from_group=true";

			HttpWebRequest webRequest = WebRequest.Create(completeUrl) as HttpWebRequest;
			webRequest.Method = "GET";

			AuthRequest(webRequest);

			try
			{
				using (HttpWebResponse response = webRequest.GetResponse() as HttpWebResponse)
				if (response != null)
				{
					StreamReader reader = new StreamReader(response.GetResponseStream());
					string s = reader.ReadToEnd();

					anchorSubscribers.Parse(s);
					return anchorSubscribers;
				}
			}
			catch (WebException we)
			{
				HttpWebResponse webResponse = we.Response as HttpWebResponse;
				if (webResponse != null)
				{
					// There's a bug in the version of FW we are using, which doesn't
					// close the output stream when we call Close() - so we have to do this as a work arround
					// We can remove this work-a-round after we convert to a later version of the FW
					StreamReader reader = new StreamReader(webResponse.GetResponseStream());					
					mLastError = reader.ReadToEnd();
				}
			}
			catch (Exception e)
			{
				mLastError = e.Message;
			}
			return null;
		}

		/// <summary>
		/// This only builds the authenticated request and does not send it, so the caller owns the
		/// response and its stream. It returns null only if building the request throws.
		/// </summary>
		public HttpWebRequest GetFileDownloadRequest(long rootid, long fileid)
		{
			try
			{
				HttpWebRequest webRequest;
				string completeUrl = mEndPoint + "/api/2/files/" + rootid + "/" + fileid + "/download";
				webRequest = WebRequest.Create(completeUrl) as HttpWebRequest;
				webRequest.Method = "GET";

				AuthRequest(webRequest);

				return (webRequest);
			}
			catch (Exception e)
			{
				Trace.WriteLine("GetFileDownloadRequest exception: " + e.Message + "\n" + e.StackTrace);
				return null;
			}
		}

		public AnchorFileNode GetFile(long rootid, long fileid)
		{
			AnchorFileNode anchorAsset = null;
			string completeUrl = mEndPoint + "/api/2/files/" + rootid + "/" + fileid;
			HttpWebRequest webRequest = WebRequest.Create(completeUrl) as HttpWebRequest;
			webRequest.Method = "GET";

			AuthRequest(webRequest);

			try
			{
				using (HttpWebResponse response = webRequest.GetResponse() as HttpWebResponse)
				if (response != null)
				{
					// There's a bug in the version of FW we are using, which doesn't
					// close the output stream when we call Close() - so we have to do this as a work arround
					// We can remove this work-a-round after we convert to a later version of the FW
					StreamReader reader = new StreamReader(response.GetResponseStream());

					DataContractJsonSerializer deserializer = new DataContractJsonSerializer(typeof(AnchorFileNode));
					anchorAsset = deserializer.ReadObject(response.GetResponseStream()) as AnchorFileNode;
					if (anchorAsset != null)
					{
						return (anchorAsset);
					}
				}
			}
			catch (WebException we)
			{
				HttpWebResponse webResponse = we.Response as HttpWebResponse;
				if (webResponse != null)
				{
					// There's a bug in the version of FW we are using, which doesn't
					// close the output stream when we call Close() - so we have to do this as a work arround
					// We can remove this work-a-round after we convert to a later version of the FW
					StreamReader reader = new StreamReader(webResponse.GetResponseStream());
					mLastError = reader.ReadToEnd();
				}
			}
			catch (Exception e)
			{
				mLastError = e.Message;
			}
			return null;
		}

		public AnchorFileNode GetFolder(long rootid, long folderid)
		{
			AnchorFileNode anchorAsset = null;
			// include_deleted=false keeps deleted entries out of the folder listing.
			string completeUrl = mEndPoint + "/api/2/files/" + rootid + "/folder/" + folderid + "?include_deleted=false";

			HttpWebRequest webRequest = WebRequest.Create(completeUrl) as HttpWebRequest;
			webRequest.Method = "GET";

			AuthRequest(webRequest);

			try
			{
				using (HttpWebResponse response = webRequest.GetResponse() as HttpWebResponse)
				if (response != null)
				{
					// There's a bug in the version of FW we are using, which doesn't
					// close the output stream when we call Close() - so we have to do this as a work arround
					// We can remove this work-a-round after we convert to a later version of the FW
					StreamReader reader = new StreamReader(response.GetResponseStream());

					DataContractJsonSerializer deserializer = new DataContractJsonSerializer(typeof(AnchorFileNode));
					anchorAsset = deserializer.ReadObject(response.GetResponseStream()) as AnchorFileNode;
					if (anchorAsset != null)
					{
						return (anchorAsset);
					}
				}
			}
			catch (WebException we)
			{
				HttpWebResponse webResponse = we.Response as HttpWebResponse;
				if (webResponse != null)
				{
					// There's a bug in the version of FW we are using, which doesn't
					// close the output stream when we call Close() - so we have to do this as a work arround
					// We can remove this work-a-round after we convert to a later version of the FW
					StreamReader reader = new StreamReader(webResponse.GetResponseStream());
					mLastError = reader.ReadToEnd();
				}
			}
			catch (Exception e)
			{
				mLastError = e.Message;
			}
			return null;
		}

		public AnchorRoot GetRoot(long rootid)
		{
			AnchorRoot anchorRoot = null;
			// Children are asked for and deleted items are left out, so the returned tree reflects
			// the root's current contents only.
			string completeUrl = mEndPoint + "/api/2/files/" + rootid + "?include_children=true&include_deleted=false";

			HttpWebRequest webRequest = WebRequest.Create(completeUrl) as HttpWebRequest;
			webRequest.Method = "GET";

			AuthRequest(webRequest);

			try
			{
				using (HttpWebResponse response = webRequest.GetResponse() as HttpWebResponse)
				if (response != null)
				{
					// There's a bug in the version of FW we are using, which doesn't
					// close the output stream when we call Close() - so we have to do this as a work arround
					// We can remove this work-a-round after we convert to a later version of the FW
					StreamReader reader = new StreamReader(response.GetResponseStream());

					DataContractJsonSerializer deserializer = new DataContractJsonSerializer(typeof(AnchorRoot));
					anchorRoot = deserializer.ReadObject(response.GetResponseStream()) as AnchorRoot;

					// The colon becomes an underscore and the backslash is removed, so the name
					// can be used as a path segment. The same rewrite is applied in GetOrgs,
					// GetRoots and GetOrgShares, so names stay consistent across calls.
					if (anchorRoot != null)
					{
						// Note: Anchor should fix on their side
						anchorRoot.name = anchorRoot.name.Replace(":", "_").Replace("\\", "");
						return (anchorRoot);
					}
				}
			}
			catch (WebException we)
			{
				HttpWebResponse webResponse = we.Response as HttpWebResponse;
				if (webResponse != null)
				{
					// There's a bug in the version of FW we are using, which doesn't
					// close the output stream when we call Close() - so we have to do this as a work arround
					// We can remove this work-a-round after we convert to a later version of the FW
					StreamReader reader = new StreamReader(webResponse.GetResponseStream());
					mLastError = reader.ReadToEnd();
				}
			}
			catch (Exception e)
			{
				mLastError = e.Message;
			}
			return null;
		}

		public AnchorOrgs GetOrgs(long orgid)
		{
			AnchorOrgs anchorOrgs = null;
			string completeUrl = mEndPoint + "/api/2/organization/" + orgid + "/organizations";

			HttpWebRequest webRequest = WebRequest.Create(completeUrl) as HttpWebRequest;
			webRequest.Method = "GET";

			AuthRequest(webRequest);

			try
			{
				using (HttpWebResponse response = webRequest.GetResponse() as HttpWebResponse)
				if (response != null)
				{
					// There's a bug in the version of FW we are using, which doesn't
					// close the output stream when we call Close() - so we have to do this as a work arround
					// We can remove this work-a-round after we convert to a later version of the FW
					StreamReader reader = new StreamReader(response.GetResponseStream());

					DataContractJsonSerializer deserializer = new DataContractJsonSerializer(typeof(AnchorOrgs));
					anchorOrgs = deserializer.ReadObject(response.GetResponseStream()) as AnchorOrgs;
					if (anchorOrgs != null)
					{
						// This throws NullReferenceException if results is missing or any name is
						// null. That exception is caught below, so the whole call returns null.
						foreach (AnchorOrg ao in anchorOrgs.results)
						{
							// Note: Anchor should fix on their side
							ao.name = ao.name.Replace(":", "_").Replace("\\", "");
						}
						return (anchorOrgs);
					}
				}
			}
			catch (WebException we)
			{
				HttpWebResponse webResponse = we.Response as HttpWebResponse;
				if (webResponse != null)
				{
					// There's a bug in the version of FW we are using, which doesn't
					// close the output stream when we call Close() - so we have to do this as a work arround
					// We can remove this work-a-round after we convert to a later version of the FW
					StreamReader reader = new StreamReader(webResponse.GetResponseStream());
					mLastError = reader.ReadToEnd();
				}
			}
			catch (Exception e)
			{
				mLastError = e.Message;
			}
			return null;
		}

		public AnchorShares GetRoots(long orgid)
		{
			AnchorShares anchorOrgShares = null;
			string completeUrl = mEndPoint + "/api/2/organization/" + orgid + "/roots";

			HttpWebRequest webRequest = WebRequest.Create(completeUrl) as HttpWebRequest;
			webRequest.Method = "GET";

			AuthRequest(webRequest);

			try
			{
				using (HttpWebResponse response = webRequest.GetResponse() as HttpWebResponse)
				if (response != null)
				{
					// There's a bug in the version of FW we are using, which doesn't
					// close the output stream when we call Close() - so we have to do this as a work arround
					// We can remove this work-a-round after we convert to a later version of the FW
					StreamReader reader = new StreamReader(response.GetResponseStream());

					DataContractJsonSerializer deserializer = new DataContractJsonSerializer(typeof(AnchorShares));
					anchorOrgShares = deserializer.ReadObject(response.GetResponseStream()) as AnchorShares;
					if (anchorOrgShares != null)
					{
						// If results is missing or a name is null, the call fails as a whole. The
						// exception is caught below and the method returns null.
						foreach (AnchorRoot ar in anchorOrgShares.results)
						{
							// Note: Anchor should fix on their side
							ar.name = ar.name.Replace(":", "_").Replace("\\", "");
						}
						return (anchorOrgShares);
					}
				}
			}
			catch (WebException we)
			{
				HttpWebResponse webResponse = we.Response as HttpWebResponse;
				if (webResponse != null)
				{
					// There's a bug in the version of FW we are using, which doesn't
					// close the output stream when we call Close() - so we have to do this as a work arround
					// We can remove this work-a-round after we convert to a later version of the FW
					StreamReader reader = new StreamReader(webResponse.GetResponseStream());
					mLastError = reader.ReadToEnd();
				}
			}
			catch (Exception e)
			{
				mLastError = e.Message;

			}
			return null;
		}

		/// <summary>
		/// Group members are asked for including those reached through nested groups. Both members
		/// and members_from_group may come back null when the service leaves them out.
		/// </summary>
		public AnchorGroupMembers GetGroupMembers(long GrpId)
		{
			AnchorGroupMembers anchorGroupMembers = null;
			string completeUrl = mEndPoint + "/api/2/group/" + GrpId + "/members?include_from_group=true";

			HttpWebRequest webRequest = WebRequest.Create(completeUrl) as HttpWebRequest;
			webRequest.Method = "GET";

			AuthRequest(webRequest);

			try
			{
				using (HttpWebResponse response = webRequest.GetResponse() as HttpWebResponse)
				if (response != null)
				{
					// There's a bug in the version of FW we are using, which doesn't
					// close the output stream when we call Close() - so we have to do this as a work arround
					// We can remove this work-a-round after we convert to a later version of the FW
					StreamReader reader = new StreamReader(response.GetResponseStream());

					DataContractJsonSerializer deserializer = new DataContractJsonSerializer(typeof(AnchorGroupMembers));
					anchorGroupMembers = deserializer.ReadObject(response.GetResponseStream()) as AnchorGroupMembers;
					if (anchorGroupMembers != null)
					{
						return (anchorGroupMembers);
					}
				}
			}
			catch (WebException we)
			{
				HttpWebResponse webResponse = we.Response as HttpWebResponse;
				if (webResponse != null)
				{
					// There's a bug in the version of FW we are using, which doesn't
					// close the output stream when we call Close() - so we have to do this as a work arround
					// We can remove this work-a-round after we convert to a later version of the FW
					StreamReader reader = new StreamReader(webResponse.GetResponseStream());
					mLastError = reader.ReadToEnd();
				}
			}
			catch (Exception e)
			{
				mLastError = e.Message;
			}
			return null;
		}

		public AnchorOrgGroups GetOrgGroups(long OrgId)
		{
			AnchorOrgGroups anchorOrgGrps = null;
			string completeUrl = mEndPoint + "/api/2/organization/" + OrgId + "/groups";

			HttpWebRequest webRequest = WebRequest.Create(completeUrl) as HttpWebRequest;
			webRequest.Method = "GET";

			AuthRequest(webRequest);

			try
			{
				using (HttpWebResponse response = webRequest.GetResponse() as HttpWebResponse)
				if (response != null)
				{
					// There's a bug in the version of FW we are using, which doesn't
					// close the output stream when we call Close() - so we have to do this as a work arround
					// We can remove this work-a-round after we convert to a later version of the FW
					StreamReader reader = new StreamReader(response.GetResponseStream());

					DataContractJsonSerializer deserializer = new DataContractJsonSerializer(typeof(AnchorOrgGroups));
					anchorOrgGrps = deserializer.ReadObject(response.GetResponseStream()) as AnchorOrgGroups;
					if (anchorOrgGrps != null)
					{
						return (anchorOrgGrps);
					}
				}
			}
			catch (WebException we)
			{
				HttpWebResponse webResponse = we.Response as HttpWebResponse;
				if (webResponse != null)
				{
					// There's a bug in the version of FW we are using, which doesn't
					// close the output stream when we call Close() - so we have to do this as a work arround
					// We can remove this work-a-round after we convert to a later version of the FW
					StreamReader reader = new StreamReader(webResponse.GetResponseStream());
					mLastError = reader.ReadToEnd();
				}
			}
			catch (Exception e)
			{
				mLastError = e.Message;
			}
			return null;
		}

		public AnchorShares GetOrgShares(long OrgId)
		{
			AnchorShares anchorOrgShares = null;
			string completeUrl = mEndPoint + "/api/2/organization/" + OrgId +  "/shares";

			HttpWebRequest webRequest = WebRequest.Create(completeUrl) as HttpWebRequest;
			webRequest.Method = "GET";

			AuthRequest(webRequest);

			try
			{
				using (HttpWebResponse response = webRequest.GetResponse() as HttpWebResponse)
				if (response != null)
				{
					// There's a bug in the version of FW we are using, which doesn't
					// close the output stream when we call Close() - so we have to do this as a work arround
					// We can remove this work-a-round after we convert to a later version of the FW
					StreamReader reader = new StreamReader(response.GetResponseStream());

					DataContractJsonSerializer deserializer = new DataContractJsonSerializer(typeof(AnchorShares));
					anchorOrgShares = deserializer.ReadObject(response.GetResponseStream()) as AnchorShares;
					if (anchorOrgShares != null)
					{
						// If results is missing or a name is null, the call fails as a whole. The
						// exception is caught below and the method returns null.
						foreach (AnchorRoot ar in anchorOrgShares.results)
						{
							// Note: Anchor should fix on their side
							ar.name = ar.name.Replace(":", "_").Replace("\\", "");
						}
						return (anchorOrgShares);
					}
				}
			}
			catch (WebException we)
			{
				HttpWebResponse webResponse = we.Response as HttpWebResponse;
				if (webResponse != null)
				{
					// There's a bug in the version of FW we are using, which doesn't
					// close the output stream when we call Close() - so we have to do this as a work arround
					// We can remove this work-a-round after we convert to a later version of the FW
					StreamReader reader = new StreamReader(webResponse.GetResponseStream());
					mLastError = reader.ReadToEnd();
				}
			}
			catch (Exception e)
			{
				mLastError = e.Message;

			}
			return null;
		}

		public AnchorOrgGuests GetOrgGuests(long OrgId)
		{
			AnchorOrgGuests anchorOrgGuests = null;
			string completeUrl = mEndPoint + "/api/2/organization/" + OrgId + "/guests";

			HttpWebRequest webRequest = WebRequest.Create(completeUrl) as HttpWebRequest;
			webRequest.Method = "GET";

			AuthRequest(webRequest);

			try
			{
				using (HttpWebResponse response = webRequest.GetResponse() as HttpWebResponse)
				if (response != null)
				{
					// There's a bug in the version of FW we are using, which doesn't
					// close the output stream when we call Close() - so we have to do this as a work arround
					// We can remove this work-a-round after we convert to a later version of the FW
					StreamReader reader = new StreamReader(response.GetResponseStream());

					DataContractJsonSerializer deserializer = new DataContractJsonSerializer(typeof(AnchorOrgGuests));
					anchorOrgGuests = deserializer.ReadObject(response.GetResponseStream()) as AnchorOrgGuests;
					if (anchorOrgGuests != null)
					{
						return (anchorOrgGuests);
					}
				}
			}
			catch (WebException we)
			{
				HttpWebResponse webResponse = we.Response as HttpWebResponse;
				if (webResponse != null)
				{
					// There's a bug in the version of FW we are using, which doesn't
					// close the output stream when we call Close() - so we have to do this as a work arround
					// We can remove this work-a-round after we convert to a later version of the FW
					StreamReader reader = new StreamReader(webResponse.GetResponseStream());
					mLastError = reader.ReadToEnd();
				}
			}
			catch (Exception e)
			{
				mLastError = e.Message;
			}
			return null;
		}

		public AnchorOrgUsers GetOrgUsers(long OrgId)
		{
			AnchorOrgUsers anchorOrgUsers = null;
			string completeUrl = mEndPoint + "/api/2/organization/" + OrgId + "/persons";

			HttpWebRequest webRequest = WebRequest.Create(completeUrl) as HttpWebRequest;
			webRequest.Method = "GET";

			AuthRequest(webRequest);

			try
			{
				using (HttpWebResponse response = webRequest.GetResponse() as HttpWebResponse)
				if (response != null)
				{
					// There's a bug in the version of FW we are using, which doesn't
					// close the output stream when we call Close() - so we have to do this as a work arround
					// We can remove this work-a-round after we convert to a later version of the FW
					StreamReader reader = new StreamReader(response.GetResponseStream());

					DataContractJsonSerializer deserializer = new DataContractJsonSerializer(typeof(AnchorOrgUsers));
					anchorOrgUsers = deserializer.ReadObject(response.GetResponseStream()) as AnchorOrgUsers;
					if (anchorOrgUsers != null)
					{
						return (anchorOrgUsers);
					}
				}
			}
			catch (WebException we)
			{
				HttpWebResponse webResponse = we.Response as HttpWebResponse;
				if (webResponse != null)
				{
					// There's a bug in the version of FW we are using, which doesn't
					// close the output stream when we call Close() - so we have to do this as a work arround
					// We can remove this work-a-round after we convert to a later version of the FW
					StreamReader reader = new StreamReader(webResponse.GetResponseStream());
					mLastError = reader.ReadToEnd();
				}
			}
			catch (Exception e)
			{
				mLastError = e.Message;
			}
			return null;
		}

		public AnchorGuestShares GetGuestShares(long GuestId)
		{
			AnchorGuestShares anchorGuestShares = null;
			string completeUrl = mEndPoint + "/api/2/guest/" + GuestId + "/shares";

			HttpWebRequest webRequest = WebRequest.Create(completeUrl) as HttpWebRequest;
			webRequest.Method = "GET";

			AuthRequest(webRequest);

			try
			{
				using (HttpWebResponse response = webRequest.GetResponse() as HttpWebResponse)
				if (response != null)
				{
					// There's a bug in the version of FW we are using, which doesn't
					// close the output stream when we call Close() - so we have to do this as a work arround
					// We can remove this work-a-round after we convert to a later version of the FW
					StreamReader reader = new StreamReader(response.GetResponseStream());
					DataContractJsonSerializer deserializer = new DataContractJsonSerializer(typeof(AnchorGuestShares));
					anchorGuestShares = deserializer.ReadObject(response.GetResponseStream()) as AnchorGuestShares;
					if (anchorGuestShares != null)
					{
						return (anchorGuestShares);
					}
				}
			}
			catch (WebException we)
			{
				HttpWebResponse webResponse = we.Response as HttpWebResponse;
				if (webResponse != null)
				{
					// There's a bug in the version of FW we are using, which doesn't
					// close the output stream when we call Close() - so we have to do this as a work arround
					// We can remove this work-a-round after we convert to a later version of the FW
					StreamReader reader = new StreamReader(webResponse.GetResponseStream());
					mLastError = reader.ReadToEnd();
				}
			}
			catch (Exception e)
			{
				mLastError = e.Message;
			}
			return null;
		}

		/// <summary>
		/// This is called before GetResponse, so every request gets the timeout and the bearer
		/// header. If mToken is null, the request is sent with no Authorization header.
		/// </summary>
		private void AuthRequest(WebRequest webRequest)
		{
			// 8 min timeout
			webRequest.Timeout = 480000;
			lock (mTokenLock)
			{
				// The token is read under the lock, so it is the token current at the moment the
				// request is built. A renewal that happens later does not affect a request that is
				// already built.
				if (mToken != null)
					webRequest.Headers.Add("Authorization", "Bearer " + mToken.AccessToken);
			}
		}
	}
}
