/*
 * Converts a Unicode string, mainly Persian text, into a string of literal escape codes written as
 * a backslash, an x and hex digits, and picks each Persian letter's code from how it joins its
 * neighbours. The one method walks the characters once with index i and its neighbours p and k.
 * Persian output is built in reverse by putting each new code in front of correct. Runs of ASCII
 * characters collect in eres in their own order and are moved into correct as one block when
 * Persian text ends them. ASCII digits are remapped, a lam followed by an alef becomes one code,
 * and characters with no entry are dropped.
 */
using System;
using System.IO.Ports;

namespace AlreLix.PCPOS.NewMellat.POS_PC_v3
{
    public partial class Transaction
    {
        /// <summary>
        /// Returns text such as backslash, x, hex digits, not bytes. An empty input gives an empty
        /// result because the character loop never runs. A null input throws a
        /// NullReferenceException at ToCharArray.
        /// </summary>
        private string ConvertUniToIransystem(string uni)
        {
            // Holds the shape tag ("b", "m", "e", "nce", "eng", "ا" or "") chosen for the current
            // non-ASCII character or space. It is joined to that character to pick a case in the
            // big switch.
            string res = "";
            string fres = "";
            // Pending run of ASCII codes kept in reading order. It is flushed into correct
            // whenever isper ends up 2.
            string eres = "";
            // Output of the current line in reverse character order. Each Persian code is put in
            // front of it.
            string correct = "";
            string result = "";
            // i is the current index, k is always i + 1 and p is always i - 1. The three are
            // stepped together at the end of every character and reset after each line.
            int i = 0, k = 1, p = -1;
            // Set to 1 when the current character belongs with ASCII text and to 2 when pending
            // ASCII codes must be flushed before or after it.
            int isper = 0;
            // Letters in this set never join to the letter after them. A letter that follows one
            // of them is shaped as if a word started there.
            char[] lower = { 'د', 'ذ', 'ر', 'ز', 'ژ', 'و', 'ا' };
            // Always exactly one line, the whole input, so the outer loop runs once.
            string[] lines = { uni };
            // Index of the last space found between two ASCII characters. It stays 0 until such a
            // space is seen.
            int n = 0;

            // Writes the code of each Punctuation character to the console. Nothing here changes a
            // variable used later.
            foreach (char c in Punctuation)
            {
                int num = Convert.ToInt32(c);
                Console.WriteLine(string.Format("\\x{0:X}", num));
                Console.WriteLine("\n");
            }
            //This loop separates the Unicode string into characters and adds them to the Iran System font string.
            for (int j = 0; j < lines.Length; j++)
            {
                // Each character is examined with its neighbours in this array, so lookups by i, p
                // and k read from ch rather than from c.
                char[] ch = lines[j].ToCharArray();
                foreach (char c in ch)
                {
                    int num = Convert.ToInt32(c);
                    // ASCII characters other than the space take the first branch. Spaces and
                    // every character from 127 up take the shape-table branch. For example, 'A'
                    // (65) goes first, 'ب' goes second.
                    if (!(num >= 127 || num == 32))
                    {
                        isper = 1;
                        // Format X gives uppercase hex with no padding, so 'A' becomes \x41 and a
                        // carriage return becomes \xD. The switch below pads the two control
                        // codes.
                        string s = string.Format("\\x{0:X}", num);
                        // Listed punctuation and line breaks set isper to 2 so they can join the
                        // Persian flow. The digits 0 to 9 map to \x80 through \x89. All other
                        // ASCII keeps its own hex code.
                        switch (s)
                        {
                            case "\\x20": s = "\\x20"; isper = 2; break;
                            case "\\xD": s = "\\x0D"; isper = 2; break;
                            case "\\xA": s = "\\x0A"; isper = 2; break;
                            case "\\x2D": s = "\\x2D"; isper = 2; break;
                            case "\\x2E": s = "\\x2E"; isper = 2; break;
                            case "\\x3A": s = "\\x3A"; isper = 2; break;
                            case "\\x3D": s = "\\x3D"; isper = 2; break;
                            case "\\x25": s = "\\x25"; isper = 2; break;
                            case "\\x2B": s = "\\x2B"; isper = 2; break;
                            case "\\x2A": s = "\\x2A"; isper = 2; break;
                            case "\\x2F": s = "\\x2F"; isper = 2; break;
                            case "\\x30": s = "\\x80"; break;
                            case "\\x31": s = "\\x81"; break;
                            case "\\x32": s = "\\x82"; break;
                            case "\\x33": s = "\\x83"; break;
                            case "\\x34": s = "\\x84"; break;
                            case "\\x35": s = "\\x85"; break;
                            case "\\x36": s = "\\x86"; break;
                            case "\\x37": s = "\\x87"; break;
                            case "\\x38": s = "\\x88"; break;
                            case "\\x39": s = "\\x89"; break;
                        }
                        // Both branches look ahead from the current index to the next non-space
                        // character. That character decides whether this code goes in front of the
                        // pending run, as part of right-to-left text, or after it.
                        int ind = i;
                        // The punctuation and line-break codes take this branch.
                        if (s == "\\x0D" || s == "\\x0A" || s == "\\x2D" || s == "\\x2E" || s == "\\x20" || s == "\\x3D" || s == "\\x2B" || s == "\\x2A" || s == "\\x2F" || s == "\\x25")
                        {
                            try
                            {
                                // If the current character is the last, this read throws at once.
                                // If only spaces follow, the read inside the loop throws before
                                // the length check. Either way the catch appends s.
                                ind++;
                                string a = ch[ind].ToString() ?? "";
                                while (a.Equals(" "))
                                {
                                    ind++;
                                    a = ch[ind].ToString() ?? "";
                                    if (ind >= ch.Length)
                                        break;
                                }
                                a = ch[ind].ToString() ?? "";
                                // Line breaks always go in front of the pending run, whatever
                                // follows them.
                                if (s == "\\x0D" || s == "\\x0A")
                                {
                                    eres = s + eres;
                                }
                                else if (isPersian(a))
                                {
                                    // A mark followed by Persian text keeps isper at 2, so the run
                                    // holding it is flushed after this character.
                                    isper = 2;
                                    eres = s + eres;
                                    Console.WriteLine("persian @@@@!");
                                }
                                else
                                {
                                    // A mark followed by ASCII text or a digit stays inside the
                                    // left-to-right run.
                                    isper = 1;
                                    eres = eres + s;
                                    Console.WriteLine("en #######!");
                                }

                            }
                            catch (Exception)
                            {
                                // Reached at the end of the input or when only spaces remain after
                                // the mark.
                                eres = eres + s;
                            }
                        }
                        else
                        {
                            try
                            {
                                // Letters and digits use the same lookahead, but line breaks have
                                // no special case here.
                                ind = ind + 1;
                                string a = ch[ind].ToString() ?? "";
                                while (a.Equals(" "))
                                {
                                    ind++;
                                    a = ch[ind].ToString() ?? "";
                                    if (ind >= ch.Length)
                                        break;
                                }
                                a = ch[ind].ToString() ?? "";
                                // An ASCII character followed by Persian text is placed in front
                                // of the run, and isper 2 makes the run flush right after.
                                if (isPersian(a))
                                {
                                    isper = 2;
                                    eres = s + eres;
                                    Console.WriteLine("persian @@@@!");
                                }
                                else
                                {
                                    isper = 1;
                                    eres = eres + s;
                                    Console.WriteLine("en #######!");
                                }
                            }
                            catch (Exception)
                            {
                                // The last character, or one followed only by spaces, is appended
                                // to the run.
                                eres = eres + s;
                            }
                        }
                    }
                    else
                    {
                        // A non-ASCII character or space flushes the pending run by default. The
                        // test below keeps the run open when both neighbours have codes under 127,
                        // such as a space between two Latin words.
                        isper = 2;
                        if (i != 0 && k < ch.Length)
                        {
                            // The guard i != 0 makes p at least 0, and k < ch.Length keeps ch[k]
                            // in range.
                            if ((Convert.ToInt32(ch[p]) < 127) && Convert.ToInt32(ch[k]) < 127)
                            {
                                isper = 1;
                            }
                        }
                        // The ASCII run ends here, so it is placed in front of the reversed
                        // Persian output collected so far.
                        if (isper == 2)
                        {
                            correct = eres + correct;
                            eres = "";
                        }
                        // Shape choice for a letter. With a next character that is not a space the
                        // tag is "b" or "m". At the end of a word it is "e" or "nce". A lam before
                        // an alef gets "ا", and an alef after a lam gets "", which matches no case
                        // and emits nothing.
                        if (ch[i] != ' ')
                        {
                            if (k < ch.Length)
                            {
                                if (ch[k] != ' ')
                                {
                                    if (p != -1)
                                    {
                                        if (ch[p] != ' ')
                                        {
                                            // A previous letter in lower gives "b". Any other
                                            // previous letter leaves "m" after the loop. When a
                                            // match breaks the loop early, the alef-after-lam test
                                            // inside is skipped for that pass.
                                            foreach (char c1 in lower)
                                            {
                                                if (c1 == ch[p])
                                                {
                                                    res = "b";
                                                    break;
                                                }
                                                else
                                                    res = "m";
                                                if (ch[i] == 'ا' & ch[p] == 'ل')
                                                    res = "";
                                            }
                                        }
                                        else
                                            res = "b";
                                        // Makes the switch key "لا", so the pair is written as one
                                        // code at the lam and the alef adds nothing.
                                        if (ch[i] == 'ل' & ch[k] == 'ا')
                                            res = "ا";
                                        if (ch[i] == 'ا' & ch[p] == 'ل')
                                            res = "";
                                    }
                                    else
                                    {
                                        // The first character of the input that is followed by a
                                        // non-space character is tagged "b".
                                        res = "b";
                                    }
                                    if (ch[i] == 'ل' & ch[k] == 'ا')
                                        res = "ا";
                                }
                                else
                                {
                                    // Next character is a space. The tag is "nce" when the
                                    // previous character is in lower or is a space, or when there
                                    // is no previous character.
                                    res = "e";
                                    if (p != -1)
                                    {
                                        foreach (char c1 in lower)
                                        {
                                            // The loop has no break. Any match in lower, or a
                                            // space before, sets "nce", and nothing resets it to
                                            // "e".
                                            if ((c1 == ch[p]) || (ch[p] == ' '))
                                                res = "nce";
                                        }
                                        if (ch[i] == 'ا' & ch[p] == 'ل')
                                            res = "";
                                    }
                                    else
                                        res = "nce";

                                }
                            }
                            else
                            {
                                // Same end-of-word choice for the last character of the input,
                                // where no next character exists.
                                res = "e";
                                if (p != -1)
                                {
                                    foreach (char c1 in lower)
                                    {
                                        if ((c1 == ch[p]) || (ch[p] == ' '))
                                            res = "nce";
                                    }
                                    if (ch[i] == 'ا' & ch[p] == 'ل')
                                        res = "";
                                }
                                else
                                    res = "nce";

                            }
                        }
                        else
                        {
                            // A space is written as a plain space code by default. Between two
                            // ASCII characters it is tagged "eng", recorded in n, and kept in the
                            // left-to-right run instead.
                            res = "nce";
                            if (i != 0 && k < ch.Length)
                            {
                                if ((Convert.ToInt32(ch[p]) < 127) && Convert.ToInt32(ch[k]) < 127)
                                {
                                    res = "eng";
                                    n = i;
                                    isper = 1;
                                }
                            }
                        }
                        // The key is the character followed by its tag. For example, a 'ب' tagged
                        // "b" gives "بb". Keys with no case, including characters at or above 127
                        // that are missing from the table, add nothing to the output.
                        string b = ch[i] + res;
                        switch (b)
                        {
                            // Each letter has up to four cases, one per tag, and several letters
                            // share one code across all four. Every code is put in front of
                            // correct, which keeps the reversed order.
                            case "اe": correct = "\\x91" + correct; break;
                            case "اb": correct = "\\x90" + correct; break;
                            case "اm": correct = "\\x91" + correct; break;
                            case "اnce": correct = "\\x90" + correct; break;
                            case "آe": correct = "\\x8d" + correct; break;
                            case "آb": correct = "\\x8d" + correct; break;
                            case "آm": correct = "\\x8d" + correct; break;
                            case "آnce": correct = "\\x8d" + correct; break;
                            case "بe": correct = "\\x92" + correct; break;
                            case "بb": correct = "\\x93" + correct; break;
                            case "بm": correct = "\\x93" + correct; break;
                            case "بnce": correct = "\\x92" + correct; break;
                            case "پe": correct = "\\x94" + correct; break;
                            case "پb": correct = "\\x95" + correct; break;
                            case "پm": correct = "\\x95" + correct; break;
                            case "پnce": correct = "\\x94" + correct; break;
                            case "تe": correct = "\\x96" + correct; break;
                            case "تb": correct = "\\x97" + correct; break;
                            case "تm": correct = "\\x97" + correct; break;
                            case "تnce": correct = "\\x96" + correct; break;
                            case "ثe": correct = "\\x98" + correct; break;
                            case "ثb": correct = "\\x99" + correct; break;
                            case "ثm": correct = "\\x99" + correct; break;
                            case "ثnce": correct = "\\x98" + correct; break;
                            case "جe": correct = "\\x9a" + correct; break;
                            case "جb": correct = "\\x9b" + correct; break;
                            case "جm": correct = "\\x9b" + correct; break;
                            case "جnce": correct = "\\x9a" + correct; break;
                            case "چe": correct = "\\x9c" + correct; break;
                            case "چb": correct = "\\x9d" + correct; break;
                            case "چm": correct = "\\x9d" + correct; break;
                            case "چnce": correct = "\\x9c" + correct; break;
                            case "حe": correct = "\\x9e" + correct; break;
                            case "حb": correct = "\\x9f" + correct; break;
                            case "حm": correct = "\\x9f" + correct; break;
                            case "حnce": correct = "\\x9e" + correct; break;
                            case "خe": correct = "\\xa0" + correct; break;
                            case "خb": correct = "\\xa1" + correct; break;
                            case "خm": correct = "\\xa1" + correct; break;
                            case "خnce": correct = "\\xa0" + correct; break;
                            case "دe": correct = "\\xa2" + correct; break;
                            case "دb": correct = "\\xa2" + correct; break;
                            case "دm": correct = "\\xa2" + correct; break;
                            case "دnce": correct = "\\xa2" + correct; break;
                            case "ذe": correct = "\\xa3" + correct; break;
                            case "ذb": correct = "\\xa3" + correct; break;
                            case "ذm": correct = "\\xa3" + correct; break;
                            case "ذnce": correct = "\\xa3" + correct; break;
                            case "رe": correct = "\\xa4" + correct; break;
                            case "رb": correct = "\\xa4" + correct; break;
                            case "رm": correct = "\\xa4" + correct; break;
                            case "رnce": correct = "\\xa4" + correct; break;
                            case "زe": correct = "\\xa5" + correct; break;
                            case "زb": correct = "\\xa5" + correct; break;
                            case "زm": correct = "\\xa5" + correct; break;
                            case "زnce": correct = "\\xa5" + correct; break;
                            case "ژe": correct = "\\xa6" + correct; break;
                            case "ژb": correct = "\\xa6" + correct; break;
                            case "ژm": correct = "\\xa6" + correct; break;
                            case "ژnce": correct = "\\xa6" + correct; break;
                            case "سe": correct = "\\xa7" + correct; break;
                            case "سb": correct = "\\xa8" + correct; break;
                            case "سm": correct = "\\xa8" + correct; break;
                            case "سnce": correct = "\\xa7" + correct; break;
                            case "شe": correct = "\\xa9" + correct; break;
                            case "شb": correct = "\\xaa" + correct; break;
                            case "شm": correct = "\\xaa" + correct; break;
                            case "شnce": correct = "\\xa9" + correct; break;
                            case "صe": correct = "\\xab" + correct; break;
                            case "صb": correct = "\\xac" + correct; break;
                            case "صm": correct = "\\xac" + correct; break;
                            case "صnce": correct = "\\xab" + correct; break;
                            case "ضe": correct = "\\xad" + correct; break;
                            case "ضb": correct = "\\xae" + correct; break;
                            case "ضm": correct = "\\xae" + correct; break;
                            case "ضnce": correct = "\\xad" + correct; break;
                            case "طe": correct = "\\xaf" + correct; break;
                            case "طb": correct = "\\xaf" + correct; break;
                            case "طm": correct = "\\xaf" + correct; break;
                            case "طnce": correct = "\\xaf" + correct; break;
                            case "ظe": correct = "\\xe0" + correct; break;
                            case "ظb": correct = "\\xe0" + correct; break;
                            case "ظm": correct = "\\xe0" + correct; break;
                            case "ظnce": correct = "\\xe0" + correct; break;
                            case "عe": correct = "\\xe2" + correct; break;
                            case "عb": correct = "\\xe4" + correct; break;
                            case "عm": correct = "\\xe3" + correct; break;
                            case "عnce": correct = "\\xe1" + correct; break;
                            case "غe": correct = "\\xe6" + correct; break;
                            case "غb": correct = "\\xe8" + correct; break;
                            case "غm": correct = "\\xe7" + correct; break;
                            case "غnce": correct = "\\xe5" + correct; break;
                            case "فe": correct = "\\xe9" + correct; break;
                            case "فb": correct = "\\xea" + correct; break;
                            case "فm": correct = "\\xea" + correct; break;
                            case "فnce": correct = "\\xe9" + correct; break;
                            case "قe": correct = "\\xeb" + correct; break;
                            case "قb": correct = "\\xec" + correct; break;
                            case "قm": correct = "\\xec" + correct; break;
                            case "قnce": correct = "\\xeb" + correct; break;
                            case "کe": correct = "\\xed" + correct; break;
                            case "کb": correct = "\\xee" + correct; break;
                            case "کm": correct = "\\xee" + correct; break;
                            case "کnce": correct = "\\xed" + correct; break;
                            case "گe": correct = "\\xef" + correct; break;
                            case "گb": correct = "\\xf0" + correct; break;
                            case "گm": correct = "\\xf0" + correct; break;
                            case "گnce": correct = "\\xef" + correct; break;
                            case "لe": correct = "\\xf1" + correct; break;
                            case "لb": correct = "\\xf3" + correct; break;
                            case "لm": correct = "\\xf3" + correct; break;
                            case "لnce": correct = "\\xf1" + correct; break;
                            // Reached only from the lam-alef test. Tracing "سلام" gives the keys
                            // "سb", "لا", "ا" (skipped) and "مnce", because alef is in lower. The
                            // output therefore reads as the codes for "مnce", "لا" and "سb", in
                            // that order.
                            case "لا": correct = "\\xf2" + correct; break;
                            case "مe": correct = "\\xf4" + correct; break;
                            case "مb": correct = "\\xf5" + correct; break;
                            case "مm": correct = "\\xf5" + correct; break;
                            case "مnce": correct = "\\xf4" + correct; break;
                            case "نe": correct = "\\xf6" + correct; break;
                            case "نb": correct = "\\xf7" + correct; break;
                            case "نm": correct = "\\xf7" + correct; break;
                            case "نnce": correct = "\\xf6" + correct; break;
                            case "وe": correct = "\\xf8" + correct; break;
                            case "وb": correct = "\\xf8" + correct; break;
                            case "وm": correct = "\\xf8" + correct; break;
                            case "وnce": correct = "\\xf8" + correct; break;
                            case "هe": correct = "\\xf9" + correct; break;
                            case "هb": correct = "\\xfb" + correct; break;
                            case "هm": correct = "\\xfa" + correct; break;
                            case "هnce": correct = "\\xf9" + correct; break;
                            case "یe": correct = "\\xfc" + correct; break;
                            case "یb": correct = "\\xfe" + correct; break;
                            case "یm": correct = "\\xfe" + correct; break;
                            case "یnce": correct = "\\xfd" + correct; break;
                            case "ئe": correct = "\\x8e" + correct; break;
                            case "ئb": correct = "\\x8e" + correct; break;
                            case "ئm": correct = "\\x8e" + correct; break;
                            case "ئnce": correct = "\\x8e" + correct; break;
                            case "ءe": correct = "\\x8f" + correct; break;
                            case "ءb": correct = "\\x8f" + correct; break;
                            case "ءm": correct = "\\x8f" + correct; break;
                            case "ءnce": correct = "\\x8f" + correct; break;
                            case "،e": correct = "\\x8a" + correct; break;
                            case "،b": correct = "\\x8a" + correct; break;
                            case "،m": correct = "\\x8a" + correct; break;
                            case "،nce": correct = "\\x8a" + correct; break;
                            case "؟e": correct = "\\x8c" + correct; break;
                            case "؟b": correct = "\\x8c" + correct; break;
                            case "؟m": correct = "\\x8c" + correct; break;
                            case "؟nce": correct = "\\x8c" + correct; break;
                            case "-e": correct = "\\x8b" + correct; break;
                            case "-b": correct = "\\x8b" + correct; break;
                            case "-m": correct = "\\x8b" + correct; break;
                            case "-nce": correct = "\\x8b" + correct; break;
                            // Spaces outside an ASCII run arrive only with the tag "nce" and
                            // become a space in the reversed output.
                            case " e": correct = "\\x20" + correct; break;
                            case " b": correct = "\\x20" + correct; break;
                            case " m": correct = "\\x20" + correct; break;
                            case " nce": correct = "\\x20" + correct; break;
                            // A space between ASCII characters joins the pending run in reading
                            // order rather than the reversed output.
                            case " eng": eres += "\\x20"; break;
                        }

                        // Clears the tag so it cannot carry over to the next character.
                        res = "";
                    }
                    // The neighbour indices move with i, so p and k stay one place either side of
                    // it.
                    i++;
                    k++;
                    p++;
                    // When isper is 2, this character or mark closed an ASCII run, and the run is
                    // put in front of correct. If n recorded a space, its neighbours are checked
                    // again before the flush.
                    if (isper == 2)
                    {
                        if (n != 0 && n + 1 < ch.Length)
                        {
                            if ((Convert.ToInt32(ch[n - 1]) < 127) && Convert.ToInt32(ch[n + 1]) < 127)
                            {
                                correct = eres + correct;
                                eres = "";
                            }
                        }
                        else
                        {
                            correct = eres + correct;
                            eres = "";
                        }
                    }
                    // After the last character, any ASCII run still pending is appended to the end
                    // of correct rather than put in front.
                    if (i == ch.Length)
                    {
                        correct += eres;
                        eres = "";
                    }
                }
                // A line separator is added only from the second line on. With the single line
                // built above, this branch does not run.
                if (j > 0)
                {
                    fres += "\\n";
                }
                // Adds any pending separator to a non-empty line. For the one line used here, fres
                // is still empty.
                if (lines[j] != "")
                {
                    correct = correct + fres;
                    fres = "";
                }                
                // Lines are stacked in reverse order, then the counters reset to their starting
                // values for the next line.
                result = correct + result;
                correct = "";
                i = 0;
                k = 1;
                p = -1;
            }
            // Holds the escape text of every line processed, or an empty string when the input is
            // empty.
            return result;
        }
    }
}
