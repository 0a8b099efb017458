/// <summary>
/// Holds the parts of a street address as separate strings. Every part starts empty, and ToString
/// lists them all in one labeled line.
/// </summary>
public class AddressComponents
{
    public string PrimaryAddressNumber { get; set; }
    public string Predirectional { get; set; }
    public string StreetName { get; set; }
    public string Suffix { get; set; }
    public string Postdirectional { get; set; }
    public string SecondaryAddressIdentifier { get; set; }
    public string SecondaryAddress { get; set; }

    /// <summary>
    /// Starting every part at empty means a reader of an unset part gets an empty string, not null.
    /// </summary>
    public AddressComponents()
    {
        PrimaryAddressNumber = "";
        Predirectional = "";
        StreetName = "";
        Suffix = "";
        Postdirectional = "";
        SecondaryAddressIdentifier = "";
        SecondaryAddress = "";
    }

    public override string ToString()
    {
        // Empty parts keep their labels, e.g. only StreetName "Main" gives "Primary: , PreDir: ,
        // Street: Main, …".
        return "Primary: " + PrimaryAddressNumber + ", PreDir: " + Predirectional + ", Street: " + StreetName + ", Suffix: " + Suffix
            + ", PostDir: " + Postdirectional + ", SecID: " + SecondaryAddressIdentifier + ", SecAddr: " + SecondaryAddress;
    }
}
