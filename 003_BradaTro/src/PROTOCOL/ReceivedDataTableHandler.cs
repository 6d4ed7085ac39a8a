/*
 * Callback types for received data: a DataTable with an isWrong flag, an XmlDocument, or
 * GeneralData.
 */
using System.Data;
using System.Xml;

namespace BradaTro.PROTOCOL
{
    public delegate void ReceivedDataTableHandler(DataTable dt, bool isWrong);
    
    public delegate void ReceivedMessageHandler(XmlDocument rvdMessage);

    public delegate void StartStopJobHandler(GeneralData generalData);// Agent
}
