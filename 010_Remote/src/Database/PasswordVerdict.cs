namespace Remote.Database;

/// <summary>An estimate of a password's strength: its bits of entropy, where that falls on the scale, and a hint.</summary>
public sealed record PasswordVerdict(double Bits, PasswordStrength Strength, string Hint)
{
	/// <summary>The verdict in words.</summary>
	public string Word => Strength switch
	{
		PasswordStrength.None => "",
		PasswordStrength.Weak => "Very weak",
		PasswordStrength.Poor => "Weak",
		PasswordStrength.Fair => "Fair",
		PasswordStrength.Strong => "Strong",
		_ => "Very strong",
	};
}
