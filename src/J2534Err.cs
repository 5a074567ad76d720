/// <summary>
/// The J2534 status codes under the name J2534Result uses; the table is J2534_Error_Codes.
/// </summary>
internal abstract class J2534Err : J2534_Error_Codes
{
}
