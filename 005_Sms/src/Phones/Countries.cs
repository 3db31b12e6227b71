/*
 * Maps phone numbers and two-letter codes to Country records built from one static table. The
 * static constructor walks the table once and builds four things: a case-insensitive code index, a
 * prefix index holding only the prefixes each row is matched by, a name-sorted list, and the
 * length of the longest prefix. Of gets a digit string from PhoneNumber.Digits and tries ever
 * shorter leading slices of it against the prefix index, so a longer, more specific prefix wins
 * over a shorter shared one. Find and CallingCodeOf are thin lookups over the same indexes, and
 * nothing in the class changes them after the static constructor has run.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Sms.Phones;

/// <summary>
/// The ITU calling-code plan, resolved by longest-prefix match — which is what makes the
/// plan's overlays (NANP's <c>+1809/+1829/+1849</c>, Kazakhstan's <c>+76/+77</c> inside Russia's
/// <c>+7</c>, the <c>+2125288</c> and <c>+447624</c> style splits) come out right instead of
/// needing an exception table.
/// <para>
/// Each country appears exactly once and carries the shared calling code, but is matched by
/// its specific prefixes — so a <c>+1</c> number resolves to whichever North-American block it
/// actually sits in. <c>Countries.Of("+1204…")</c> is Canada; <c>Countries.Of("+1809…")</c>
/// is the Dominican Republic.
/// </para>
/// </summary>
public static class Countries
{
    /// <summary>
    /// Each row lists the country's own calling code first, and that first entry becomes
    /// Country.CallingCode. A row with one entry is matched by that entry. A row with several
    /// entries is matched only by the entries after the first. So United States alone answers to
    /// "1", Canada only to its listed prefixes such as "1204", and Kazakhstan only to "76" and
    /// "77". Likewise, Norfolk Island is matched by "6723", not by "672" on its own.
    /// </summary>
    private static readonly (string Code, string Name, string[] CallingCodes)[] Table =
    {
        ("US", "United States",        new[] { "1" }),
        ("CA", "Canada",               new[] { "1", "1204", "1226", "1236", "1249", "1250", "1257", "1263", "1289", "1306", "1343", "1354", "1365", "1367", "1368", "1382", "1403", "1416", "1418", "1428", "1431", "1437", "1438", "1450", "1468", "1474", "1506", "1514", "1519", "1548", "1579", "1581", "1584", "1587", "1600", "1604", "1613", "1639", "1647", "1672", "1683", "1705", "1709", "1742", "1753", "1778", "1780", "1782", "1807", "1819", "1825", "1867", "1873", "1879", "1902", "1905", "1942" }),
        ("AG", "Antigua and Barbuda",  new[] { "1", "1268" }),
        ("AI", "Anguilla",             new[] { "1", "1264" }),
        ("AS", "American Samoa",       new[] { "1", "1684" }),
        ("BB", "Barbados",             new[] { "1", "1246" }),
        ("BM", "Bermuda",              new[] { "1", "1441" }),
        ("BS", "Bahamas",              new[] { "1", "1242" }),
        ("DM", "Dominica",             new[] { "1", "1767" }),
        ("DO", "Dominican Republic",   new[] { "1", "1809", "1829", "1849" }),
        ("GD", "Grenada",              new[] { "1", "1473" }),
        ("GU", "Guam",                 new[] { "1", "1671" }),
        ("JM", "Jamaica",              new[] { "1", "1876", "1658" }),
        ("KN", "Saint Kitts and Nevis",new[] { "1", "1869" }),
        ("KY", "Cayman Islands",       new[] { "1", "1345" }),
        ("LC", "Saint Lucia",          new[] { "1", "1758" }),
        ("MP", "Northern Mariana Islands", new[] { "1", "1670" }),
        ("MS", "Montserrat",           new[] { "1", "1664" }),
        ("PR", "Puerto Rico",          new[] { "1", "1787", "1939" }),
        ("SX", "Sint Maarten",         new[] { "1", "1721" }),
        ("TC", "Turks and Caicos Islands", new[] { "1", "1649" }),
        ("TT", "Trinidad and Tobago",  new[] { "1", "1868" }),
        ("VC", "Saint Vincent and the Grenadines", new[] { "1", "1784" }),
        ("VG", "British Virgin Islands",new[] { "1", "1284" }),
        ("VI", "U.S. Virgin Islands",  new[] { "1", "1340" }),
        ("RU", "Russia",               new[] { "7" }),
        ("KZ", "Kazakhstan",           new[] { "7", "76", "77" }),
        ("EG", "Egypt",                new[] { "20" }),
        ("SS", "South Sudan",          new[] { "211" }),
        ("MA", "Morocco",              new[] { "212" }),
        ("EH", "Western Sahara",       new[] { "212", "2125288", "2125289" }),
        ("DZ", "Algeria",              new[] { "213" }),
        ("TN", "Tunisia",              new[] { "216" }),
        ("LY", "Libya",                new[] { "218" }),
        ("GM", "Gambia",               new[] { "220" }),
        ("SN", "Senegal",              new[] { "221" }),
        ("MR", "Mauritania",           new[] { "222" }),
        ("ML", "Mali",                 new[] { "223" }),
        ("GN", "Guinea",               new[] { "224" }),
        ("CI", "Cote d'Ivoire",        new[] { "225" }),
        ("BF", "Burkina Faso",         new[] { "226" }),
        ("NE", "Niger",                new[] { "227" }),
        ("TG", "Togo",                 new[] { "228" }),
        ("BJ", "Benin",                new[] { "229" }),
        ("MU", "Mauritius",            new[] { "230" }),
        ("LR", "Liberia",              new[] { "231" }),
        ("SL", "Sierra Leone",         new[] { "232" }),
        ("GH", "Ghana",                new[] { "233" }),
        ("NG", "Nigeria",              new[] { "234" }),
        ("TD", "Chad",                 new[] { "235" }),
        ("CF", "Central African Republic", new[] { "236" }),
        ("CM", "Cameroon",             new[] { "237" }),
        ("CV", "Cape Verde",           new[] { "238" }),
        ("ST", "Sao Tome and Principe",new[] { "239" }),
        ("GQ", "Equatorial Guinea",    new[] { "240" }),
        ("GA", "Gabon",                new[] { "241" }),
        ("CG", "Congo",                new[] { "242" }),
        ("CD", "Congo (Democratic Republic)", new[] { "243" }),
        ("AO", "Angola",               new[] { "244" }),
        ("GW", "Guinea-Bissau",        new[] { "245" }),
        ("IO", "British Indian Ocean Territory", new[] { "246" }),
        ("AC", "Ascension Island",     new[] { "247" }),
        ("SC", "Seychelles",           new[] { "248" }),
        ("SD", "Sudan",                new[] { "249" }),
        ("RW", "Rwanda",               new[] { "250" }),
        ("ET", "Ethiopia",             new[] { "251" }),
        ("SO", "Somalia",              new[] { "252" }),
        ("DJ", "Djibouti",             new[] { "253" }),
        ("KE", "Kenya",                new[] { "254" }),
        ("TZ", "Tanzania",             new[] { "255" }),
        ("UG", "Uganda",               new[] { "256" }),
        ("BI", "Burundi",              new[] { "257" }),
        ("MZ", "Mozambique",           new[] { "258" }),
        ("ZM", "Zambia",               new[] { "260" }),
        ("MG", "Madagascar",           new[] { "261" }),
        ("RE", "Reunion",              new[] { "262" }),
        ("YT", "Mayotte",              new[] { "262", "262269", "262639" }),
        ("ZW", "Zimbabwe",             new[] { "263" }),
        ("NA", "Namibia",              new[] { "264" }),
        ("MW", "Malawi",               new[] { "265" }),
        ("LS", "Lesotho",              new[] { "266" }),
        ("BW", "Botswana",             new[] { "267" }),
        ("SZ", "Eswatini",             new[] { "268" }),
        ("KM", "Comoros",              new[] { "269" }),
        ("ZA", "South Africa",         new[] { "27" }),
        ("SH", "Saint Helena",         new[] { "290" }),
        ("ER", "Eritrea",              new[] { "291" }),
        ("AW", "Aruba",                new[] { "297" }),
        ("FO", "Faroe Islands",        new[] { "298" }),
        ("GL", "Greenland",            new[] { "299" }),
        ("GR", "Greece",               new[] { "30" }),
        ("NL", "Netherlands",          new[] { "31" }),
        ("BE", "Belgium",              new[] { "32" }),
        ("FR", "France",               new[] { "33" }),
        ("ES", "Spain",                new[] { "34" }),
        ("GI", "Gibraltar",            new[] { "350" }),
        ("PT", "Portugal",             new[] { "351" }),
        ("LU", "Luxembourg",           new[] { "352" }),
        ("IE", "Ireland",              new[] { "353" }),
        ("IS", "Iceland",              new[] { "354" }),
        ("AL", "Albania",              new[] { "355" }),
        ("MT", "Malta",                new[] { "356" }),
        ("CY", "Cyprus",               new[] { "357" }),
        ("FI", "Finland",              new[] { "358" }),
        ("AX", "Aland Islands",        new[] { "358", "35818" }),
        ("BG", "Bulgaria",             new[] { "359" }),
        ("HU", "Hungary",              new[] { "36" }),
        ("LT", "Lithuania",            new[] { "370" }),
        ("LV", "Latvia",               new[] { "371" }),
        ("EE", "Estonia",              new[] { "372" }),
        ("MD", "Moldova",              new[] { "373" }),
        ("AM", "Armenia",              new[] { "374" }),
        ("BY", "Belarus",              new[] { "375" }),
        ("AD", "Andorra",              new[] { "376" }),
        ("MC", "Monaco",               new[] { "377" }),
        ("SM", "San Marino",           new[] { "378" }),
        ("VA", "Vatican City",         new[] { "379", "3906698" }),
        ("UA", "Ukraine",              new[] { "380" }),
        ("RS", "Serbia",               new[] { "381" }),
        ("ME", "Montenegro",           new[] { "382" }),
        ("XK", "Kosovo",               new[] { "383" }),
        ("HR", "Croatia",              new[] { "385" }),
        ("SI", "Slovenia",             new[] { "386" }),
        ("BA", "Bosnia and Herzegovina", new[] { "387" }),
        ("MK", "North Macedonia",      new[] { "389" }),
        ("IT", "Italy",                new[] { "39" }),
        ("RO", "Romania",              new[] { "40" }),
        ("CH", "Switzerland",          new[] { "41" }),
        ("CZ", "Czechia",              new[] { "420" }),
        ("SK", "Slovakia",             new[] { "421" }),
        ("LI", "Liechtenstein",        new[] { "423" }),
        ("AT", "Austria",              new[] { "43" }),
        ("GB", "United Kingdom",       new[] { "44" }),
        ("GG", "Guernsey",             new[] { "44", "441481" }),
        ("JE", "Jersey",               new[] { "44", "441534" }),
        ("IM", "Isle of Man",          new[] { "44", "441624", "447624" }),
        ("DK", "Denmark",              new[] { "45" }),
        ("SE", "Sweden",               new[] { "46" }),
        ("NO", "Norway",               new[] { "47" }),
        ("SJ", "Svalbard and Jan Mayen", new[] { "47", "4779" }),
        ("PL", "Poland",               new[] { "48" }),
        ("DE", "Germany",              new[] { "49" }),
        ("FK", "Falkland Islands",     new[] { "500" }),
        ("BZ", "Belize",               new[] { "501" }),
        ("GT", "Guatemala",            new[] { "502" }),
        ("SV", "El Salvador",          new[] { "503" }),
        ("HN", "Honduras",             new[] { "504" }),
        ("NI", "Nicaragua",            new[] { "505" }),
        ("CR", "Costa Rica",           new[] { "506" }),
        ("PA", "Panama",               new[] { "507" }),
        ("PM", "Saint Pierre and Miquelon", new[] { "508" }),
        ("HT", "Haiti",                new[] { "509" }),
        ("PE", "Peru",                 new[] { "51" }),
        ("MX", "Mexico",               new[] { "52" }),
        ("CU", "Cuba",                 new[] { "53" }),
        ("AR", "Argentina",            new[] { "54" }),
        ("BR", "Brazil",               new[] { "55" }),
        ("CL", "Chile",                new[] { "56" }),
        ("CO", "Colombia",             new[] { "57" }),
        ("VE", "Venezuela",            new[] { "58" }),
        ("GP", "Guadeloupe",           new[] { "590" }),
        ("BL", "Saint Barthelemy",     new[] { "590", "59059027" }),
        ("MF", "Saint Martin",         new[] { "590", "59059087" }),
        ("BO", "Bolivia",              new[] { "591" }),
        ("GY", "Guyana",               new[] { "592" }),
        ("EC", "Ecuador",              new[] { "593" }),
        ("GF", "French Guiana",        new[] { "594" }),
        ("PY", "Paraguay",             new[] { "595" }),
        ("MQ", "Martinique",           new[] { "596" }),
        ("SR", "Suriname",             new[] { "597" }),
        ("UY", "Uruguay",              new[] { "598" }),
        ("CW", "Curacao",              new[] { "599" }),
        ("BQ", "Caribbean Netherlands",new[] { "599", "5993", "5994", "5997" }),
        ("MY", "Malaysia",             new[] { "60" }),
        ("AU", "Australia",            new[] { "61" }),
        ("CX", "Christmas Island",     new[] { "61", "6189164" }),
        ("CC", "Cocos (Keeling) Islands", new[] { "61", "6189162" }),
        ("ID", "Indonesia",            new[] { "62" }),
        ("PH", "Philippines",          new[] { "63" }),
        ("NZ", "New Zealand",          new[] { "64" }),
        ("SG", "Singapore",            new[] { "65" }),
        ("TH", "Thailand",             new[] { "66" }),
        ("TL", "Timor-Leste",          new[] { "670" }),
        ("NF", "Norfolk Island",       new[] { "672", "6723" }),
        ("AQ", "Antarctica",           new[] { "672", "6721" }),
        ("BN", "Brunei",               new[] { "673" }),
        ("NR", "Nauru",                new[] { "674" }),
        ("PG", "Papua New Guinea",     new[] { "675" }),
        ("TO", "Tonga",                new[] { "676" }),
        ("SB", "Solomon Islands",      new[] { "677" }),
        ("VU", "Vanuatu",              new[] { "678" }),
        ("FJ", "Fiji",                 new[] { "679" }),
        ("PW", "Palau",                new[] { "680" }),
        ("WF", "Wallis and Futuna",    new[] { "681" }),
        ("CK", "Cook Islands",         new[] { "682" }),
        ("NU", "Niue",                 new[] { "683" }),
        ("WS", "Samoa",                new[] { "685" }),
        ("KI", "Kiribati",             new[] { "686" }),
        ("NC", "New Caledonia",        new[] { "687" }),
        ("TV", "Tuvalu",               new[] { "688" }),
        ("PF", "French Polynesia",     new[] { "689" }),
        ("TK", "Tokelau",              new[] { "690" }),
        ("FM", "Micronesia",           new[] { "691" }),
        ("MH", "Marshall Islands",     new[] { "692" }),
        ("JP", "Japan",                new[] { "81" }),
        ("KR", "South Korea",          new[] { "82" }),
        ("VN", "Vietnam",              new[] { "84" }),
        ("KP", "North Korea",          new[] { "850" }),
        ("HK", "Hong Kong",            new[] { "852" }),
        ("MO", "Macao",                new[] { "853" }),
        ("KH", "Cambodia",             new[] { "855" }),
        ("LA", "Laos",                 new[] { "856" }),
        ("CN", "China",                new[] { "86" }),
        ("BD", "Bangladesh",           new[] { "880" }),
        ("TW", "Taiwan",               new[] { "886" }),
        ("TR", "Turkey",               new[] { "90" }),
        ("IN", "India",                new[] { "91" }),
        ("PK", "Pakistan",             new[] { "92" }),
        ("AF", "Afghanistan",          new[] { "93" }),
        ("LK", "Sri Lanka",            new[] { "94" }),
        ("MM", "Myanmar",              new[] { "95" }),
        ("MV", "Maldives",             new[] { "960" }),
        ("LB", "Lebanon",              new[] { "961" }),
        ("JO", "Jordan",               new[] { "962" }),
        ("SY", "Syria",                new[] { "963" }),
        ("IQ", "Iraq",                 new[] { "964" }),
        ("KW", "Kuwait",               new[] { "965" }),
        ("SA", "Saudi Arabia",         new[] { "966" }),
        ("YE", "Yemen",                new[] { "967" }),
        ("OM", "Oman",                 new[] { "968" }),
        ("PS", "Palestine",            new[] { "970" }),
        ("AE", "United Arab Emirates", new[] { "971" }),
        ("IL", "Israel",               new[] { "972" }),
        ("BH", "Bahrain",              new[] { "973" }),
        ("QA", "Qatar",                new[] { "974" }),
        ("BT", "Bhutan",               new[] { "975" }),
        ("MN", "Mongolia",             new[] { "976" }),
        ("NP", "Nepal",                new[] { "977" }),
        ("IR", "Iran",                 new[] { "98" }),
        ("TJ", "Tajikistan",           new[] { "992" }),
        ("TM", "Turkmenistan",         new[] { "993" }),
        ("AZ", "Azerbaijan",           new[] { "994" }),
        ("GE", "Georgia",              new[] { "995" }),
        ("KG", "Kyrgyzstan",           new[] { "996" }),
        ("UZ", "Uzbekistan",           new[] { "998" })
    };

    /// <summary>
    /// Keyed by the row's two-letter Code and compared without regard to case, with one entry per
    /// row; Find reads it, and it also supplies the values behind All.
    /// </summary>
    private static readonly Dictionary<string, Country> ByCode;
    /// <summary>
    /// Keyed by digit-string prefixes, each mapped to exactly one Country; many keys can share one
    /// instance, as all of Canada's area prefixes do.
    /// </summary>
    private static readonly Dictionary<string, Country> ByPrefix;
    /// <summary>
    /// Length of the longest key in ByPrefix, which caps how long a slice Of ever tries. With this
    /// table it is 8, from "59059027" and "59059087".
    /// </summary>
    private static readonly int LongestPrefix;

    /// <summary>
    /// Runs once, before the first use of any member. If it throws, for example on a repeated Code,
    /// the type fails to initialize and every later access to Countries throws
    /// TypeInitializationException.
    /// </summary>
    static Countries()
    {
        // Ordinal comparison, so prefixes match only as exact digit strings, with no
        // culture-specific rules.
        ByPrefix = new Dictionary<string, Country>(StringComparer.Ordinal);
        // OrdinalIgnoreCase lets Find accept "gb" or "Gb" for the GB row.
        ByCode = new Dictionary<string, Country>(StringComparer.OrdinalIgnoreCase);

        foreach (var (code, name, callingCodes) in Table)
        {
            // The first entry is kept as the calling code even when it is not one of the row's
            // match prefixes. So the Dominican Republic gets CallingCode "1", although Of finds it
            // through "1809", "1829" or "1849".
            var country = new Country(code, name, callingCodes[0]);
            // Dictionary.Add throws on a key it already holds, so each Code may appear in only one
            // row of the table.
            ByCode.Add(code, country);

            // The range slice drops the first entry whenever more follow. TryAdd keeps whichever
            // row claimed a prefix first and ignores later claims without throwing, so table order
            // decides any clash.
            foreach (var prefix in callingCodes.Length == 1 ? callingCodes : callingCodes[1..])
                ByPrefix.TryAdd(prefix, country);
        }

        // Computed once here so that Of does not rescan the keys on every call.
        LongestPrefix = ByPrefix.Keys.Max(prefix => prefix.Length);
        // Sorted by Name using OrdinalIgnoreCase, so the order follows character codes rather than
        // culture rules; for example, "Aland Islands" comes before "Albania". The collection
        // expression builds the list once, so All never changes afterwards.
        All = [.. ByCode.Values.OrderBy(country => country.Name, StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>Every country the plan covers, alphabetically.</summary>
    public static IReadOnlyList<Country> All { get; }

    /// <summary>The country for an ISO 3166-1 alpha-2 code, or <c>null</c>. Case-insensitive.</summary>
    public static Country Find(string code) =>
        code == null || !ByCode.TryGetValue(code.Trim(), out var country) ? null : country;

    /// <summary>
    /// Matches a number — with or without the leading <c>+</c> — against the calling-code plan,
    /// choosing the longest prefix that is in use. Returns <c>null</c> for digits that do not
    /// start a known calling code rather than guessing.
    /// </summary>
    public static Country Of(string number)
    {
        // Stripping and validating the input is left to PhoneNumber.Digits; when it yields null,
        // Of returns null instead of a country.
        var digits = PhoneNumber.Digits(number);
        if (digits == null)
            return null;

        // The loop starts at the smaller of LongestPrefix and the digit count and counts down to
        // one digit, so the first hit is the longest matching prefix. Trace for "18095551234": it
        // tries "18095551", "1809555", "180955" and "18095", then "1809" hits the Dominican
        // Republic. For "12125551234", nothing from 8 digits down to 2 matches, and "1" gives
        // United States. An empty digit string never enters the loop.
        for (var length = Math.Min(LongestPrefix, digits.Length); length > 0; length--)
        {
            // digits[..length] is the leading slice, and each try is one dictionary lookup, so a
            // call makes at most LongestPrefix lookups. For "77012345678", the tries fall through
            // to "77" and return Kazakhstan. For "74951234567", nothing matches until "7" returns
            // Russia.
            if (ByPrefix.TryGetValue(digits[..length], out var country))
                return country;
        }

        // Reached when no leading slice is a key. For example, digits starting with "0" end here,
        // since no prefix in the table begins with 0.
        return null;
    }

    /// <summary>The calling code of the country a number belongs to, or <c>null</c>.</summary>
    public static string CallingCodeOf(string number) => Of(number)?.CallingCode;
}
