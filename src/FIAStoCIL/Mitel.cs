using System.Collections.Generic;

namespace FIAStoCIL
{
    /// <summary>
    /// Die Befehle an die UCM62XX im Mitel-Format, in der Reihenfolge, in der sie laufen muessen.
    /// </summary>
    public class Mitel
    {
        public static List<string> zurMitel = new List<string>();
    }
}
