using System;

namespace FenteNor.Reader
{
    public class ReaderDataComplete : System.EventArgs
    {
        //new 1-5-15
        public string TagDataString;
        public bool BatteryOK;

        public ReaderDataComplete(string ReceivedTagData)
        {

            //e.g. 4B4B4B2B0F247D24557ED314700F00000000000001DF2D0242054552523231310000Battery OK
            //e.g. 000D30512C0116
            //made 1-5-15

            if (ReceivedTagData.Length == 10) //if only 10 words of data, it can only be a tag response, parse response
            {
                // A 10-character packet is read as six characters of tag identifier followed by
                // two status characters.
                TagDataString = ReceivedTagData.Substring(0, 6);
                // The status pair is parsed as decimal, so non-digit characters make Convert
                // throw.
                int TagBatteryOK = System.Convert.ToInt16(ReceivedTagData.Substring(6, 2));
                if ((TagBatteryOK & 2) == 0)
                    BatteryOK = true;
                else
                    BatteryOK = false;
            }
            else
            {
                //888301C5DF2 BatteryOK
                TagDataString = ReceivedTagData;
                // Requires "Battery OK" after the first character; a packet starting with it
                // counts as not OK.
                if (ReceivedTagData.IndexOf("Battery OK") > 0)
                    BatteryOK = true;
                else
                    BatteryOK = false;
            }
        }
    }
}
