/*
 * Numbers match the Windows registry value type codes, so a raw type number maps onto a member.
 */
namespace Reg;

/// <summary>A registry value's type.</summary>
public enum RegType : uint
{
    None = 0,
    String = 1,
    ExpandString = 2,
    Binary = 3,
    DWord = 4,
    DWordBigEndian = 5,
    Link = 6,
    MultiString = 7,
    ResourceList = 8,
    FullResourceDescriptor = 9,
    ResourceRequirementsList = 10,
    QWord = 11,
}
