using System.Collections.Generic;

namespace user
{
    /// <summary>
    /// One page of an OpenStack container listing: the items, the marker of the next page and
    /// whether the listed folder itself came back as an item.
    /// </summary>
    public class OpenStackDirResult
    {
        public List<FileNode> files = null;
        public string marker = null;
        public bool containSelf = false;
    }
}
