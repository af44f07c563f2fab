/*
 * Groups InstanceDisplay items under a name; ToString returns that name, so bindings without a
 * template show it.
 */
using System.Collections.Generic;

namespace Alnotor.Infrastructure.Forms
{
    public class InstanceGroup
    {
        public InstanceGroup()
        {
            AppInstances = new List<InstanceDisplay>();
        }

        public string Name { get; set; }
        public List<InstanceDisplay> AppInstances { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }
}
