/*
 * Filters a string down to its digits and decimal points: it trims the input, scans it left to
 * right and appends each '0' to '9' or '.' in order, dropping every other character.
 */
using System;

namespace CommonHelper.SingleClass
{
    public class CharDeal
    {
        public static string OnlyNumber(string text)
        {
            text = text.Trim();
            string newStr = "";
            int i = 0;
            while (i < text.Length)
            {
                char c= text[i];

                switch (c)
                {
                    // A slash is dropped just like the default case.
                    case '/':
                        break;
                    case '0':
                    case '1':
                    case '2':
                    case '3':
                    case '4':
                    case '5':
                    case '6':
                    case '7':
                    case '8':
                    case '9':
                    case '.':
                        // Dots are not counted, so " 12/05.3a " gives "1205.3" and "1.2.3" stays
                        // as is; input with none of these characters gives an empty string.
                        newStr += c;
                        break;
                    default:
                        break;
                }

                i++;
            }

            return newStr;
        }
    }
}
