using ArmsFair.Shared;
using ArmsFair.Shared.Enums;

namespace ArmsFair.Server.Services;

/// <summary>License gates read from Balance's tables; a class at or above the requirement passes.</summary>
public static class LicenseService
{
    public static bool IsWeaponAllowed(WeaponCategory weapon, int licenseClass) =>
        licenseClass >= Balance.WeaponLicenseRequired[(int)weapon];

    public static bool IsSaleTypeAllowed(SaleType saleType, int licenseClass) =>
        licenseClass >= Balance.SaleTypeLicenseRequired[(int)saleType];
}
