using System;
using System.Collections.Generic;
using System.Linq;

namespace WelraRix.Eftpos.PayXCloudLink.Models
{
    /// <summary>
    /// Lookup of terminal host error codes to readable text, filled once in the static constructor.
    /// </summary>
    public static class ResponseCodeDictionary
    {
        private static Dictionary<string,string> ResponseCodes { get; set; } = new Dictionary<string, string>();
        static ResponseCodeDictionary()
        {
            
            //Codes and solutions at bottom of this page https://www.windcave.com/pos-hit-errorCodes
            ResponseCodes.Add("P4", "PosDeviceId is greater than 32 characters");
            ResponseCodes.Add("P5", "PosDeviceId not matched");
            ResponseCodes.Add("P7", "Invalid transaction type");
            ResponseCodes.Add("P8", "Authentication error");//i.e. no access token.
            ResponseCodes.Add("P9", "Authentication error—Station Id mismatch");
            ResponseCodes.Add("PA", "Status request error");
            ResponseCodes.Add("PB", "Init Session Error");
            ResponseCodes.Add("PC", "There is an existing transaction in progress. This must be recovered before you can proceed.");
            ResponseCodes.Add("PD", "There is a network connection issue, ensure the terminal has performed a Logon to the Windcave HOST.");
            ResponseCodes.Add("PE", "There is a network connection issue, ensure the terminal has performed a Logon to the Windcave HOST.");
            ResponseCodes.Add("PF", "There is a network connection issue, ensure the terminal has performed a Logon to the Windcave HOST.");
            ResponseCodes.Add("PG", "Init Wait Timeout");
            ResponseCodes.Add("PJ", "TxnRef not matched");
            ResponseCodes.Add("PK", "SCRHIT not enabled");
            ResponseCodes.Add("PL", "Invalid input parameter");
            ResponseCodes.Add("PM", "Txn type not allowed");
            ResponseCodes.Add("PO", "Invalid Station Id");
            ResponseCodes.Add("TQ", "HIT Start Failed— connection lost, ensure the terminal has performed a Logon to the Windcave HOST.");
        }

        /// <summary>
        /// Combine the Ibis response code description and the text we've received from Windcave for the transaction response
        /// If the ResponseCode isn't recognised... i.e. not supplied or not known... then ignore it.
        /// </summary>
        /// <param name="responseCode"></param>
        /// <param name="windcaveResponseText"></param>
        /// <returns></returns>
        public static string GetResponseDescriptionForCode(string responseCode, string windcaveResponseText)
        {
            // Assumes windcaveResponseText is not null. A null here throws when Trim is called.
            if (string.IsNullOrWhiteSpace(responseCode))
            {
                return windcaveResponseText.Trim();//Nothing to report, so just the'TransactionResponse'
            }
            else
            {
                if (ResponseCodes.TryGetValue(responseCode, out string ibisResponseText))
                {
                    //The Ibis response and the Windcave Responses are the same, so just return them once
                    if(ibisResponseText.ToLower() == windcaveResponseText.ToLower())
                    {
                        return ibisResponseText.Trim(); //No need to add extra info to the response
                    }
                    else
                    {
                        return $"{ibisResponseText}{Environment.NewLine}{windcaveResponseText}".Trim();
                    }
                }
                else
                {
                    // An unknown code is shown raw with the terminal's text, for example "Response
                    // Code :'ZZ'" followed by that text on the next line.
                    return $"Response Code :'{responseCode}'{Environment.NewLine}{windcaveResponseText}".Trim();
                }
            }
        }

    }
}
