/// <summary>
/// PC API search for jetRadar and MultiCity: as PC_MasterXmlFunction, answering jr variants.
/// </summary>
public class PC_MasterXmlFunctionJetRadar : PC_MasterXmlFunction
{
    public PC_MasterXmlFunctionJetRadar()
    {
        provider = "jr";
    }
}
