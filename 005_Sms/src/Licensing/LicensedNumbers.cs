using System;
using System.Collections.Generic;
using System.Linq;
using Sms.Accounts;
using Sms.Phones;

namespace Sms.Licensing;

/// <summary>
/// Which of the numbers this copy is licensed for are numbers it works with.
/// </summary>
public sealed class LicensedNumbers
{
    private readonly SmsEntitlements _entitlements;
    private readonly List<string> _numbers;

    /// <summary>
    /// Read the numbers out of the choice as it is written down, oldest first.
    /// </summary>
    public LicensedNumbers(SmsEntitlements entitlements, IEnumerable<ChosenNumber> numbers)
    {
        _entitlements = entitlements;
        // The sort comes before Distinct, so a number chosen twice keeps the place of its earliest
        // entry; oldest numbers keep their license first.
        _numbers = numbers.OrderBy(n => n.Added).Select(n => n.Number).Distinct(StringComparer.Ordinal).ToList();
    }

    /// <summary>Every number this install has been made to work with, oldest first.</summary>
    public IReadOnlyList<string> Numbers => _numbers;

    /// <summary>The licensed numbers among the kept ones — what still works.</summary>
    public IReadOnlyList<string> InService => _entitlements.NumbersUnlimited
        ? _numbers
        : _numbers.Take(_entitlements.Numbers).ToList();

    /// <summary>The kept numbers past the allowance, which do not.</summary>
    public IReadOnlyList<string> Unlicensed => _entitlements.NumbersUnlimited
        ? []
        : _numbers.Skip(_entitlements.Numbers).ToList();

    /// <summary>Whether <paramref name="number"/> still enables this copy.</summary>
    public bool Covers(string number) => InService.Contains(number, StringComparer.Ordinal);

    /// <summary>What to say about a number that is not among them, or <c>null</c> when one is.</summary>
    public string? Refusal(string number)
    {
        // With unlimited numbers InService is every kept number, so only numbers never chosen are
        // refused.
        if (Covers(number))
        {
            return null;
        }

        // InService is computed again on each call, here and inside Covers; with an allowance of 1
        // and numbers A and B, allowed is the display form of A alone.
        string allowed = string.Join(", ", InService.Select(PhoneNumber.Display));
        // Only the tier named "free" gets the advice to free a slot or upgrade; every other tier
        // just names the numbers it covers.
        return _entitlements.Tier == "free"
            ? $"The free license sends and receives with {_entitlements.Numbers} phone number ({allowed}), and {PhoneNumber.Display(number)} is not it. Take that one off the list under File, Twilio account to make room, or get a paid license, which has no limit."
            : $"This license covers {_entitlements.Numbers} phone numbers ({allowed}), and {PhoneNumber.Display(number)} is not one of them.";
    }
}
