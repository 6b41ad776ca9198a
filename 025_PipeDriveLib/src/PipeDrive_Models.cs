using System;
using WelreTor;

namespace PipeDriveLib
{
    public class Embed_Email : BasicObject
    {
        public string label { get; set; }
        public string value { get; set; }
        public bool primary { get; set; }
    }

    public class Embed_Phone : BasicObject
    {
        public string label { get; set; }
        public string value { get; set; }
        public bool primary { get; set; }
    }

    public class Embed_Org : BasicObject
    {
        public string name { get; set; }
        public long value { get; set; }
    }

    public class Note : BasicObject
    {
        public long id { get; set; }
        public long deal_id { get; set; }
        public string content { get; set; }
    }

    public class Organization : BasicObject
    {
        public long id { get; set; }
        public string name { get; set; }
    }

    public class Person : BasicObject
    {
        public long id { get; set; }
        public string name { get; set; }
        public Embed_Org org_id { get; set; }
        public Embed_Email[] email { get; set; }
        public Embed_Phone[] phone { get; set; }
    }

    public class User : BasicObject
    {
        public long id { get; set; }
        public string name { get; set; }
        public string email { get; set; }
    }

    public class Pipeline : BasicObject
    {
        public long id { get; set; }
        public string name { get; set; }
    }

    public class Stage : BasicObject
    {
        public long id { get; set; }
        public string name { get; set; }
        public long pipeline_id { get; set; }
    }

    public class AllNotesResult : Result { public Note[] data { get; set; } }
    public class SingleNoteResult : Result { public Note data { get; set; } }
    public class AllOrganizationsResult : Result { public Organization[] data { get; set; } }
    public class SingleOrganizationResult : Result { public Organization data { get; set; } }
    public class AllPersonsResult : Result { public Person[] data { get; set; } }
    public class SinglePersonResult : Result { public Person data { get; set; } }
    public class AllUsersResult : Result { public User[] data { get; set; } }
    public class PipelineResult : Result { public Pipeline[] data { get; set; } }
    public class SinglePipelineResult : Result { public Pipeline data { get; set; } }
    public class StageResult : Result { public Stage data { get; set; } }
    public class StageInPipelineResult : Result { public Stage[] data { get; set; } }

    public class Organization_4Add : BasicObject
    {
        public string name { get; set; }
        public string add_time { get; set; }
    }

    public class Person_4Add : BasicObject
    {
        public string name { get; set; }
        public long org_id { get; set; }
        public Embed_Email[] email { get; set; }
        public Embed_Phone[] phone { get; set; }

        public void AddSingleEmail(string value)
        {
            email = new Embed_Email[] { new Embed_Email { value = value, primary = true, label = "work" } };
        }

        public void AddSinglePhone(string value)
        {
            phone = new Embed_Phone[] { new Embed_Phone { value = value, primary = true, label = "work" } };
        }
    }

    public class Note_4Add2Deal : BasicObject
    {
        public long deal_id { get; set; }
        public string content { get; set; }
    }
}
