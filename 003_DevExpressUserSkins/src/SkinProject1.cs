/*
 * Exposes two fixed skin strings through a read-only property that builds a new array on each
 * read.
 */
namespace DevExpress.UserSkins
{
    public class SkinProject1
    {
        public SkinProject1() { }
        public string[] SkinInfo1
        {
                get
                {
                        string[] t = new string[2];
                        t[0] = "MySkin_Dark Side1";
                        // Same text as the first entry, lowercased and ending in a period.
                        t[1] = "myskin_dark side1.";
                        return t;
                }
        }
    }
}
