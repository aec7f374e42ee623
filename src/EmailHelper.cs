/*
 * Cleans raw text into lowercase email addresses or address parts, checks them against character
 * patterns, and builds candidate addresses from person names and an "@domain" part.
 * GetPossibleEmailAddressCombinations first checks the domain part with ValidateEmailBody. It then
 * cleans each name with CorrectAndValidateEmailAddress, skipping the whole-address check, and
 * joins the variants with dots. Finally it appends the domain and passes every candidate through
 * CorrectAndValidateEmailAddress again, which calls QuickCheckEmailAddress for whole addresses.
 * Nothing is kept between calls.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Gartetix.GartetixX.Tools
{
    public static class EmailHelper
    {
        /// <summary>
        /// Returns null for blank input, for a second '@' or for a failed whole-address check, and
        /// otherwise a list of zero to two strings. With checkWholeAddress false, every '@' is
        /// dropped and QuickCheckEmailAddress is skipped, so "Anna@Lena" gives the single entry
        /// "annalena".
        /// </summary>
        public static List<string> CorrectAndValidateEmailAddress(string addressToCheck, bool checkWholeAddress = true)
        {
            if(addressToCheck.IsNotEmptyOrWhiteSpace())
            {
                List<string> newAddresses = new List<string>();
                StringBuilder stringBuilder = new StringBuilder(addressToCheck.Length);
                // Only lowercase ASCII letters pass this class, so the input is lowercased below.
                // The space is kept on purpose here and is replaced later on.
                Regex chars = new Regex(@"[@!#$%&'*+./0-9=?_`a-z{|}~^ -]");
                int atCount = 0;

                // Trim strips only the space character, not tabs. Lowering first lets uppercase
                // umlauts such as 'Ä' reach the cases below.
                addressToCheck = addressToCheck.Trim(' ').ToLower();

                for(int i = 0; i < addressToCheck.Length; i++)
                {
                    char c = addressToCheck[i];
                    switch(c)
                    {
                        // Umlauts and sharp s become two ASCII letters, so "müller" turns into
                        // "mueller".
                        case 'ä':
                            stringBuilder.Append("ae");
                            break;
                        case 'ö':
                            stringBuilder.Append("oe");
                            break;
                        case 'ü':
                            stringBuilder.Append("ue");
                            break;
                        case 'ß':
                            stringBuilder.Append("ss");
                            break;
                        case '@':
                            if(!checkWholeAddress)
                            {
                                continue;
                            }
                            else
                            {
                                atCount++;
                                if(atCount > 1)
                                {
                                    // A second '@' ends the call with null before the remaining
                                    // characters are read.
                                    return null;
                                }

                                stringBuilder.Append(addressToCheck[i]);
                            }
                            break;
                        default:
                            // Any character not matched, including other accented letters, is left
                            // out without error, so "Jörg!" becomes "joerg!".
                            if(chars.IsMatch(addressToCheck[i].ToString()))
                            {
                                stringBuilder.Append(addressToCheck[i]);
                            }
                            break;
                    }
                }

                addressToCheck = stringBuilder.ToString();

                // QuickCheckEmailAddress rejects any space, so an inner space returns null here
                // when checkWholeAddress is true. The space branch below is reached only for name
                // parts.
                if(checkWholeAddress)
                {
                    if(!QuickCheckEmailAddress(addressToCheck))
                    {
                        return null;
                    }
                }


                // Each inner space yields two variants in this order: underscores first, then
                // dots. For example, "anna lena" gives "anna_lena" and "anna.lena".
                if(addressToCheck.Contains(" "))
                {
                    stringBuilder.Clear();
                    for(int i = 0; i < addressToCheck.Length; i++)
                    {
                        char c = addressToCheck[i];
                        if(c != ' ')
                        {
                            stringBuilder.Append(c);
                        }
                        else
                        {
                            stringBuilder.Append('_');
                        }
                    }
                    if(addressToCheck.IsNotEmptyOrWhiteSpace())
                    {
                        newAddresses.Add(stringBuilder.ToString());
                    }

                    stringBuilder.Clear();
                    for(int i = 0; i < addressToCheck.Length; i++)
                    {
                        char c = addressToCheck[i];
                        if(c != ' ')
                        {
                            stringBuilder.Append(c);
                        }
                        else
                        {
                            stringBuilder.Append('.');
                        }
                    }
                    if(addressToCheck.IsNotEmptyOrWhiteSpace())
                    {
                        newAddresses.Add(stringBuilder.ToString());
                    }
                }
                else if(addressToCheck.IsNotEmptyOrWhiteSpace())
                {
                    // If every character was filtered out, as with "§§", nothing is added and an
                    // empty list, not null, is returned.
                    newAddresses.Add(addressToCheck);
                }
                return newAddresses;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Spaces and umlauts fail at once; otherwise the pattern is searched for. It has no
        /// anchors, so a match on any substring is enough.
        /// </summary>
        public static bool QuickCheckEmailAddress(string addressToCheck)
        {
            addressToCheck = addressToCheck.ToLower();

            if(addressToCheck.Contains(" ") || addressToCheck.Contains('ä') || addressToCheck.Contains('ö') || addressToCheck.Contains('ü') || addressToCheck.Contains('ß'))
            {
                return false;
            }
            // The local part is runs of allowed characters joined by single dots. The domain is
            // one or more labels, each followed by a dot, then a last label; "a@example" has no
            // dot and fails.
            Regex emailChecker = new Regex(@"[a-z0-9!#$%&'*+/=?^_`{|}~-]+(?:\.[a-z0-9!#$%&'*+/=?^_`{|}~-]+)*@(?:[a-z0-9](?:[a-z0-9-]*[a-z0-9])?\.)+[a-z0-9](?:[a-z0-9-]*[a-z0-9])?");
            if(emailChecker.IsMatch(addressToCheck))
            {
                return true;
            }
            return false;
        }

        public static List<string> GetPossibleEmailAddressCombinations(string shortName = null, string firstName = null, string lastName = null, bool haveEmailbody = false, string emailbody = "", bool doValidation = true)
        {
            List<string> suggestions = new List<string>();

            if(haveEmailbody)
            {
                emailbody = ValidateEmailBody(emailbody);
                // An invalid body comes back as null. With validation this returns an empty list;
                // without it the body is dropped and the names are still used.
                if(string.IsNullOrWhiteSpace(emailbody))
                {
                    if(doValidation)
                    {
                        suggestions.Clear();
                        return suggestions;
                    }
                    else
                    {
                        emailbody = "";
                    }
                }
            }

            if(!string.IsNullOrWhiteSpace(firstName) && !string.IsNullOrWhiteSpace(lastName))
            {
                firstName = firstName.ToLower();
                lastName = lastName.ToLower();
                List<string> validFirstNames = new List<string>();
                List<string> validLastNames = new List<string>();

                if(doValidation)
                {
                    validFirstNames = CorrectAndValidateEmailAddress(firstName, false);
                    validLastNames = CorrectAndValidateEmailAddress(lastName, false);
                }
                else
                {
                    validFirstNames.Add(firstName);
                    validLastNames.Add(lastName);
                }

                // Pairs are built only when both names gave at least one variant, because cleaning
                // yields null or an empty list for a name with no usable characters.
                if(!doValidation || doValidation && validFirstNames != null && validFirstNames.Any() && validLastNames != null && validLastNames.Any())
                {
                    // The longer variant list drives the outer loop. Both branches produce the
                    // same four patterns per pair and differ only in output order; for example,
                    // "Anna Lena" has two variants against one last-name variant and gives eight
                    // entries.
                    if(validFirstNames.Count >= validLastNames.Count)
                    {
                        for(int x = 0; x < validFirstNames.Count(); x++)
                        {
                            foreach(string lastNameVar in validLastNames)
                            {
                                suggestions.Add(validFirstNames[x] + @"." + lastNameVar);
                                suggestions.Add(lastNameVar + @"." + validFirstNames[x]);
                                suggestions.Add(validFirstNames[x] + @"." + lastNameVar.Substring(0, 1));
                                suggestions.Add(validFirstNames[x].Substring(0, 1) + @"." + lastNameVar);
                            }
                        }
                    }
                    else
                    {
                        for(int x = 0; x < validLastNames.Count(); x++)
                        {
                            foreach(string firstNameVar in validFirstNames)
                            {
                                suggestions.Add(firstNameVar + @"." + validLastNames[x]);
                                suggestions.Add(firstNameVar + @"." + validLastNames[x].Substring(0, 1));
                                suggestions.Add(firstNameVar.Substring(0, 1) + @"." + validLastNames[x]);
                                suggestions.Add(validLastNames[x] + @"." + firstNameVar);
                            }
                        }
                    }

                    // Initials come from the lowercased input names, not from the cleaned
                    // variants. With validation a leading umlaut is expanded later, so "Öl" with
                    // "Meier" ends up as "oe.m".
                    suggestions.Add(firstName.Substring(0, 1) + @"." + lastName.Substring(0, 1));
                }
            }

            //incomplete mail with body
            if(shortName.IsNotEmptyOrWhiteSpace())
            {
                // The short name and each single name are also offered alone, even when only one
                // of the two names was given.
                shortName = shortName.ToLower();
                suggestions.Add(shortName);
            }
            if(lastName.IsNotEmptyOrWhiteSpace())
            {
                lastName = lastName.ToLower();
                suggestions.Add(lastName);
            }
            if(firstName.IsNotEmptyOrWhiteSpace())
            {
                firstName = firstName.ToLower();
                suggestions.Add(firstName);
            }

            if(suggestions.Any())
            {
                if(haveEmailbody)
                {
                    for(int i = 0; i < suggestions.Count; i++)
                    {
                        // The body is appended before validation so that each candidate is checked
                        // as a full address.
                        suggestions[i] = suggestions[i] + emailbody;
                    }
                }


                if(doValidation)
                {
                    List<string> newSuggestions = new List<string>();
                    foreach(string item in suggestions)
                    {
                        // Without a body, checkWholeAddress is false, so candidates are only
                        // cleaned and any '@' is removed. A short name "a b" then expands into
                        // "a_b" and "a.b".
                        List<string> validEmail = CorrectAndValidateEmailAddress(item, haveEmailbody);
                        if(validEmail != null)
                        {
                            newSuggestions.AddRange(validEmail);
                        }
                    }

                    // Distinct drops repeats, such as the doubled "joerg.joerg" when first and
                    // last name are equal.
                    suggestions = newSuggestions.Distinct().ToList();
                    return suggestions;
                }
                else
                {
                    return suggestions;
                }
            }
            else
            {
                suggestions.Clear();
                return suggestions;
            }
        }

        public static string ValidateEmailBody(string emailBody)
        {
            if(emailBody.IsNotEmptyOrWhiteSpace() && emailBody[0] == '@' && !emailBody.Contains(" "))
            {
                if(emailBody.Contains('ä') || emailBody.Contains('ö') || emailBody.Contains('ü') || emailBody.Contains('ß'))
                {
                    return null;
                }

                Regex emailBodyChecker = new Regex(@"@(?:[a-z0-9](?:[a-z0-9-]*[a-z0-9])?\.)+[a-z0-9](?:[a-z0-9-]*[a-z0-9])?");
                if(emailBodyChecker.IsMatch(emailBody))
                {
                    return emailBody;
                }
            }
            return null;
        }

    }
}
