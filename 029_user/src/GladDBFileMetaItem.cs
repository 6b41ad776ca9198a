/*
 * Plain data holder for a file-name hash together with its meta text and a tag; it has no
 * behaviour of its own.
 */
using System.Data.Common;

namespace user
{
    public class GladDBFileMetaItem
    {
        public string FileNameHash
        {
            get;
            set;
        }
        public string Meta
        {
            get;
            set;
        }

        public string Tag
        {
            get;
            set;
        }
    }
}
