using Remote.App;

namespace Remote.Tests;

/// <summary>
/// The remote app's imports read the passwords SecureCRT and Navicat keep encrypted their own way, through the
/// importers' own reading code (compiled in here, see the project file), on the values the formats' public
/// descriptions give.
/// </summary>
public sealed class ImportTests
{
    [Fact]
    public void ReadsSecureCrtPasswords()
    {
        Assert.Equal("DoubleLabyrinth", SecureCrtImportDialog.Password(
            "02:7b9f594a1f39bb36bbaa0d9688ee38b3d233c67b338e20e2113f2ba4d328b6fc8c804e3c02324b1eaad57a5b96ac1fc5cc1ae0ee2930e6af2e5e644a28ebe3fc", ""));
        Assert.Equal("DoubleLabyrinth", SecureCrtImportDialog.Password(null,
            "uc71bd1c86f3b804e42432f53247c50d9287f410c7e59166969acab69daa6eaadbe15c0c54c0e076e945a6d82f9e13df2"));
    }

    [Fact]
    public void ReadsNavicatPasswords()
    {
        Assert.Equal("This is a test", NavicatImportDialog.Password("B75D320B6211468D63EB3B67C9E85933"));
        Assert.Equal("This is a test", NavicatImportDialog.Password("0EA71F51DD37BFB60CCBA219BE3A"));
    }
}
