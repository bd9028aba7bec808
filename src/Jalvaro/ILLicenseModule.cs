/// <summary>
/// Constructing an instance makes one static call and nothing else.
/// </summary>
internal class ILLicenseModule
{
    public ILLicenseModule()
    {
        e.m.SLV0fFIsptsZtjvFft17();
    }
}
