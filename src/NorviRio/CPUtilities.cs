/*
 * Static helpers for converting text to numbers and for building a parameter string. The
 * String-to-number helpers treat null or empty text as zero or false and pass anything else to
 * Convert. GetParams copies the dictionary keys into an array and puts them in order with
 * sortArray, which hands the work to q_sort. It then writes each pair as KEY=encoded-value
 * followed by '&'.
 */
using System;
using System.Collections.Generic;

namespace NorviRio
{
    public class cputilities
    {
        public static float StringToFloat(string fromstring)
        {
            if (fromstring == null || fromstring.Length == 0) return 0;
            // Non-empty text goes straight to Convert, which uses the current culture for the
            // decimal separator and throws FormatException or OverflowException when the text
            // cannot be parsed; StringToDouble and StringToInt follow the same rule.
            return Convert.ToSingle(fromstring);
        }

        public static double StringToDouble(string fromstring)
        {
            if (fromstring == null || fromstring.Length == 0) return 0;
            return Convert.ToDouble(fromstring);
        }

        public static int StringToInt(string fromstring)
        {
            if (fromstring == null || fromstring.Length == 0) return 0;
            return Convert.ToInt32(fromstring);
        }

        public static bool StringToBool(string fromstring)
        {
            if (fromstring == null || fromstring.Length == 0) return false;
            // Convert.ToBoolean accepts only "True" or "False", in any case and with surrounding
            // whitespace; other text such as "1" throws FormatException.
            return Convert.ToBoolean(fromstring);
        }

        public static String GetParams(Dictionary<String, String> paramMap)
        {
            String myparameters = "";
            // The keys are copied into an array so sortArray can reorder them.
            String[] keylist = new String[paramMap.Keys.Count];
            int cntr = 0;
            foreach (String key1 in paramMap.Keys)
            {
                keylist[cntr] = key1;
                cntr++;
            }

            sortArray(keylist);

            // Walks the sorted keys from last to first, so pairs come out in descending order:
            // keys "A", "C", "B" are written as C, then B, then A.
            for (int i = keylist.Length - 1; i >= 0; i--)
            {

                char[] hex = { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'A', 'B', 'C', 'D', 'E', 'F' };
                String key = keylist[i];
                // Keys are upper-cased but not escaped; only the value is encoded.
                myparameters += key.ToUpper() + "=";
                Object valobj = paramMap[key];
                String value = "";
                // A null value is written as an empty value, giving "KEY=&".
                if (valobj != null) value = valobj.ToString();

                int size = value.Length;

                for (int j = 0; j < size; j++)
                {
                    char ch = value[j];

                    // Only these ten characters are percent-encoded, as two upper-case hex digits
                    // of the char code: '#' is 35, 35/16 = 2 and 35%16 = 3, giving "%23". All
                    // other characters except space are copied unchanged.
                    if (ch == '*' || ch == '#' || ch == '%' || ch == '<' || ch == '>' || ch == ',' || ch == '[' || ch == ']' || ch == '+' || ch == '&')
                    {
                        int ach = Convert.ToInt32(ch);
                        myparameters += "%";
                        int hex_val = ((ach / 16) % 16);
                        myparameters += hex[hex_val];
                        hex_val = (ach % 16);
                        myparameters += hex[hex_val];
                    }
                    else if (ch == ' ')
                    {
                        myparameters += "+";
                    }
                    else
                    {
                        myparameters += ch;
                    }
                }
                // Every pair, the last included, ends with '&', so an empty map gives "" and one
                // pair gives "KEY=value&".
                myparameters += "&";
            }
            return myparameters;
        }

        public static void sortArray(String[] a)
        {
            // q_sort reads a[left] at once, so an empty array has to stop here.
            if (a.Length == 0) return;
            q_sort(0, a.Length - 1, a);
        }

        /// <summary>
        /// Sorts a[left..right] in place by hole-filling around a[left] as pivot, with ordering
        /// from String.CompareTo. Worked trace for ["B","A","C"] with pivot "B": right stops at
        /// "A", which moves to slot 0; left meets right at 1; "B" goes there; then the one-element
        /// sides 0 and 2 recurse and return. The result is A, B, C.
        /// </summary>
        public static void q_sort(int left, int right, String[] a)
        {
            int orig_left = left;
            int orig_right = right;
            String temp = null;
            String pivot = a[left];

            while (left < right)
            {
                while ((a[right].CompareTo(pivot)) >= 0 && left < right)
                {
                    right--;
                }

                if (left != right)
                {
                    a[left] = a[right];
                    left++;
                }

                while ((a[left].CompareTo(pivot)) <= 0 && left < right)
                {
                    left++;
                }

                if (left != right)
                {
                    a[right] = a[left];
                    right--;
                }
            }

            // The pivot now sits in its final slot, with nothing greater to its left and nothing
            // smaller to its right; each non-empty side is then sorted recursively.
            a[left] = pivot;
            int pivotIndex = left;
            left = orig_left;
            right = orig_right;
            if (left < pivotIndex)
            {
                q_sort(left, pivotIndex - 1, a);
            }
            if (right > pivotIndex)
            {
                q_sort(pivotIndex + 1, right, a);
            }
        }

        public static void Log(String msg)
        {
        }

    }
}
