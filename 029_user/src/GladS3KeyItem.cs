/*
 * A settable holder for Name, OldKey, NewKey and NewSec strings, with no behavior.
 */
using System;

namespace user
{
    public class GladS3KeyItem
    {
        public String Name { get; set; }
        public String OldKey { get; set; }
        public String NewKey { get; set; }
        public String NewSec { get; set; }

        public GladS3KeyItem() { }
   
    }
}
