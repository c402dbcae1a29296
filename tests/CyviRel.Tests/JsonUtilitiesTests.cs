/*
 * Pins the two JSON styles of JsonUtilities and their readers. ToJSON writes camelCase names and
 * leaves out null properties, while ToConfigurationJSON keeps the C# names and writes nulls. Each
 * style, and the DataContract pair, must read back what it wrote, including non-ASCII text.
 */
using CyviRel.ExternalConnectorHost.Json;
using Xunit;

public class JsonUtilitiesTests
{
    public class Sample
    {
        public string FirstName { get; set; }
        /// <summary>
        /// Left null in the first two tests, which shows whether a serializer drops nulls or writes
        /// them.
        /// </summary>
        public string Missing { get; set; }
    }

    [Fact]
    public void ToJsonWritesCamelCaseAndDropsNulls()
    {
        Assert.Equal("{\"firstName\":\"Ann\"}", JsonUtilities.ToJSON(new Sample { FirstName = "Ann" }));
    }

    [Fact]
    public void ToConfigurationJsonKeepsNamesAndNulls()
    {
        Assert.Equal("{\"FirstName\":\"Ann\",\"Missing\":null}", JsonUtilities.ToConfigurationJSON(new Sample { FirstName = "Ann" }));
    }

    [Fact]
    public void BothSerializersRoundTrip()
    {
        var sample = new Sample { FirstName = "Åsa", Missing = "x" };
        var viaJson = JsonUtilities.FromJSON<Sample>(JsonUtilities.ToJSON(sample));
        Assert.Equal(sample.FirstName, viaJson.FirstName);
        // ToJSON wrote camelCase names, yet FromJSON must fill the PascalCase properties.
        Assert.Equal(sample.Missing, viaJson.Missing);
        var viaConfig = JsonUtilities.FromConfigurationJSON<Sample>(JsonUtilities.ToConfigurationJSON(sample));
        Assert.Equal(sample.FirstName, viaConfig.FirstName);
        var viaContract = JsonUtilities.FromJsonDataContract<DataSample>(JsonUtilities.ToJsonDataContract(new DataSample { Name = "Åsa" }));
        Assert.Equal("Åsa", viaContract.Name);
    }

    [System.Runtime.Serialization.DataContract]
    public class DataSample
    {
        [System.Runtime.Serialization.DataMember]
        public string Name { get; set; }
    }
}
