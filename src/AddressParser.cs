/*
 * Breaks one street line into address parts by peeling words off the ends. A leading number comes
 * off first, then everything from the first unit word onward, then a leading and a trailing
 * direction word, then a trailing street-type word, and the words left over form the street name.
 * Words are split on spaces, tabs and commas, and trailing periods are dropped, so "N. Main St.,
 * Apt 4" reads as N, Main, St, Apt, 4. The word sets compare ignoring case, and the direction and
 * suffix steps never take the last remaining word.
 */
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Splits one address line, such as "12 N Main St Apt 4", into the parts of AddressComponents. A part
/// that is not found stays an empty string.
/// </summary>
public static class AddressParser
{
    private static readonly HashSet<string> Directionals = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "N", "S", "E", "W", "NE", "NW", "SE", "SW", "North", "South", "East", "West", "Northeast", "Northwest", "Southeast", "Southwest"
    };

    private static readonly HashSet<string> Suffixes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "Aly", "Alley", "Ave", "Av", "Avenue", "Blvd", "Boulevard", "Cir", "Circle", "Ct", "Court", "Cv", "Cove", "Dr", "Drive",
        "Expy", "Expressway", "Fwy", "Freeway", "Hwy", "Highway", "Ln", "Lane", "Loop", "Pkwy", "Parkway", "Pl", "Place", "Plz", "Plaza",
        "Rd", "Road", "Row", "Sq", "Square", "St", "Street", "Ter", "Terrace", "Trl", "Trail", "Way"
    };

    private static readonly HashSet<string> SecondaryIdentifiers = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "Apt", "Apartment", "Bldg", "Building", "Dept", "Fl", "Floor", "Lot", "Rm", "Room", "Ste", "Suite", "Unit", "Spc", "Space", "Trlr", "#"
    };

    public static AddressComponents Parse(string address)
    {
        var components = new AddressComponents();
        // A null address reads as empty. A word made only of periods trims to empty and is
        // dropped.
        var words = (address ?? "").Split(new[] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(w => w.TrimEnd('.')).Where(w => w.Length > 0).ToList();

        // Only a first word starting with a digit is taken as the number and it is kept whole
        // ("12B"), so "One Main St" has no number.
        if (words.Count > 0 && char.IsDigit(words[0][0]))
        {
            components.PrimaryAddressNumber = words[0];
            words.RemoveAt(0);
        }

        // The secondary part starts at the first unit word ("Apt", "Suite", "#" or "#4"); all after it is the unit.
        var secondary = words.FindIndex(w => SecondaryIdentifiers.Contains(w) || w.StartsWith("#"));
        if (secondary >= 0)
        {
            var identifier = words[secondary];
            var rest = words.Skip(secondary + 1).ToList();
            // A glued form such as "#4" is split into identifier "#" with "4" leading the unit
            // text; a bare "#" keeps the words after it as the unit.
            if (identifier.StartsWith("#") && identifier.Length > 1)
            {
                rest.Insert(0, identifier.Substring(1));
                identifier = "#";
            }
            components.SecondaryAddressIdentifier = identifier;
            components.SecondaryAddress = string.Join(" ", rest);
            // Only the words before the unit word go on to the street steps.
            words = words.Take(secondary).ToList();
        }

        // Order matters here. "West St" gives Predirectional West and street name St, because
        // after West is taken only one word is left for the suffix check. "12 N Main St Apt 4"
        // gives number 12, unit Apt 4, Predirectional N, Suffix St and street name Main.
        if (words.Count > 1 && Directionals.Contains(words[0]))
        {
            components.Predirectional = words[0];
            words.RemoveAt(0);
        }
        // Checked before the suffix, so in "Main St N" the N becomes the Postdirectional and St
        // can then be taken as the Suffix.
        if (words.Count > 1 && Directionals.Contains(words[words.Count - 1]))
        {
            components.Postdirectional = words[words.Count - 1];
            words.RemoveAt(words.Count - 1);
        }
        if (words.Count > 1 && Suffixes.Contains(words[words.Count - 1]))
        {
            components.Suffix = words[words.Count - 1];
            words.RemoveAt(words.Count - 1);
        }
        components.StreetName = string.Join(" ", words);
        return components;
    }
}
