/*
 * Holds process-wide static resources. MobileInitResource replaces Resources with a new dictionary
 * that maps four brush and colour names to colour strings, dropping anything stored before.
 */
using System.Collections;
using System.Collections.Generic;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public class ResourceMgr
    {
        public static byte[] Package { get; set; }
        public static IDictionary Resources { get; set; }

        public static void MobileInitResource()
        {
            Resources = new Dictionary<string, string>();
            Resources.Add("TabColorMeter", "#666666");
            Resources.Add("RedColorBrush", "#F43F5b");
            Resources.Add("YellowColorBrush", "#F2D64D");
            Resources.Add("StandardLightBlueBrush", "#26B3f7");
        }
    }
}
