using System;
using System.Runtime.InteropServices;

namespace MovieMaker.Infrastructure.Helpers
{
    public static class UnsafeMethodNative
    {
        [DllImport("comdlg32.dll", EntryPoint = "CommDlgExtendedError")]
        private static extern int NativeCommDlgExtendedError();

        /// <summary>
        /// comdlg32's last dialog error; 0 where that library does not exist.
        /// </summary>
        public static int CommDlgExtendedError()
        {
            try
            {
                return NativeCommDlgExtendedError();
            }
            catch (DllNotFoundException)
            {
                return 0;
            }
            catch (EntryPointNotFoundException)
            {
                return 0;
            }
        }

        /// <summary>
        /// Orders as Explorer does: digit runs by value ("clip2" before "clip10"), the rest
        /// case-insensitively.
        /// </summary>
        public static int StrCmpLogicalW(string x, string y)
        {
            if (x == null || y == null)
            {
                return x == null ? (y == null ? 0 : -1) : 1;
            }

            int i = 0, j = 0;
            while (i < x.Length && j < y.Length)
            {
                if (char.IsDigit(x[i]) && char.IsDigit(y[j]))
                {
                    int startX = i, startY = j;
                    while (i < x.Length && char.IsDigit(x[i])) i++;
                    while (j < y.Length && char.IsDigit(y[j])) j++;
                    string numX = x.Substring(startX, i - startX).TrimStart('0');
                    string numY = y.Substring(startY, j - startY).TrimStart('0');
                    int result = numX.Length != numY.Length ? numX.Length.CompareTo(numY.Length) : string.CompareOrdinal(numX, numY);
                    if (result != 0)
                    {
                        return result;
                    }
                }
                else
                {
                    int result = string.Compare(x[i].ToString(), y[j].ToString(), StringComparison.OrdinalIgnoreCase);
                    if (result != 0)
                    {
                        return result;
                    }
                    i++;
                    j++;
                }
            }

            return (x.Length - i).CompareTo(y.Length - j);
        }
    }
}
