/*
 * Holds a three-part version number (major.minor.sub) that is set once, either from three integers
 * or by parsing a dotted digit string, and then printed and compared part by part. After one
 * successful Setup, both overloads return false and leave the values alone. Comparisons check
 * major first, then minor, then sub.
 */
using System;

namespace Model.Ops
{
    public class YSV {
        /// <summary>
        /// Set by a successful Setup; once true, every later Setup call is refused.
        /// </summary>
        private bool inited = false;
        private int _major = 0;
        private int _minor = 0;
        private int _sub = 0;

        public YSV() {
           
         }
        public int major {
            get { return _major; }
            private set { _major = value; }
        }
        public int minor {
            get { return _minor; }
            private set { _minor = value; }
        }
        public int sub
        {
            get { return _sub; }
            private set { _sub = value; }
        }
        /// <summary>
        /// Runs the parameterless constructor first, then fills the parts; on a new object this
        /// Setup always succeeds.
        /// </summary>
        public YSV(int ma,int mi, int su) : this() {
            Setup(ma, mi, su);
        }

        public bool Setup(int ma, int mi, int su)
        {
            if (!inited)
            {
                major = ma;
                minor = mi;
                sub = su;
                inited = true;
                return true;
            }
            else
            {
                return false;
            }
        }
        public bool Setup(string s)
        {
            if (!inited)
            {
                // The parts are reset because digits are added onto them. A failed parse returns
                // early, keeps the partial values and leaves inited false, so Setup can be called
                // again.
                major = 0;
                minor = 0;
                sub = 0;

                char[] c = s.ToCharArray();
                int d = 0; //0:major 1:minor 2:sub
                foreach (char a in c)
                {
                    if (char.IsDigit(a))
                    {
                        switch (d)
                        {
                            case 0: major *= 10; major += a - '0'; break;
                            case 1: minor *= 10; minor += a - '0'; break;
                            case 2: sub *= 10; sub += a - '0'; break;
                            default: return false;
                        }
                    } else
                    {
                        if (a == '.')
                        {
                            d++;
                        }
                        else
                        {
                            // Any character that is not a digit or '.' rejects the string, as in
                            // "v1.2".
                            return false;
                        }
                    }

                }
                inited = true;
                return true;
            }
            else
            {
                return false;
            }
        }

        public override string ToString() {
            return this.major + "." + this.minor + "." + this.sub;
        }

        /// <summary>
        /// The first part that differs decides, and equal versions give false. For example, 1.2.9
        /// is lower than 1.3.0 because minor decides before sub is checked.
        /// </summary>
        public Boolean lowerThan(YSV v2)
        {
            if (this.major < v2.major) return true;
            else if (this.major > v2.major) return false;
            else if (this.minor < v2.minor) return true;
            else if (this.minor > v2.minor) return false;
            else if (this.sub < v2.sub) return true;
            else return false;
        }
        /// <summary>
        /// Mirrors lowerThan with the comparisons reversed, so equal versions also give false here.
        /// </summary>
        public Boolean higherThan(YSV v2)
        {
            if (this.major > v2.major) return true;
            else if (this.major < v2.major) return false;
            else if (this.minor > v2.minor) return true;
            else if (this.minor < v2.minor) return false;
            else if (this.sub > v2.sub) return true;
            else return false;
        }
        public Boolean equal(YSV v2)
        {
            return this.major == v2.major && this.minor == v2.minor && this.sub == v2.sub;
        }
    }
}
