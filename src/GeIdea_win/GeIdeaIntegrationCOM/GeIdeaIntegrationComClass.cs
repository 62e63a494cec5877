/*
 * Runs a card purchase on a serial-attached payment terminal through a native library and reports
 * the outcome as JSON in a static string. doOperation turns the decimal amount into minor units
 * and resolves the COM port from three sources in turn: a file under local app data, a config file
 * beside the assembly, then a WMI scan of serial ports. It then passes the amount and fixed-size
 * output buffers to the native call. The native return value and the response code written into
 * the buffers decide whether a success object is built from the buffers or a failure object is
 * built with a reason from the error table. Callers read responseString after each call.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Management;
using System.IO;
using GeIdeaIntegrationCom.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Reflection;
using payConnectDatalayer;

namespace GeIdeaIntegrationCom
{
    public class GeIdeaIntegrationComClass
    {
        /// <summary>
        /// Static, so every instance shares it; each doOperation call overwrites it with the JSON
        /// for that call's outcome.
        /// </summary>
        public static string responseString;


        /// <summary>
        /// The byte arrays are buffers that the native side fills, sized in doOperation; outResp is
        /// marshalled as a wide-character string.
        /// </summary>
        [DllImport("madaapi_v1_7.dll", EntryPoint = "api_RequestCOMTrxn", CallingConvention = CallingConvention.StdCall)]
        public static extern IntPtr api_RequestCOMTrxn(Int32 port, Int32 Rate, int x, int y, int z, byte[] inOutBuff, byte[] intval, int trnxType, byte[] panNo, byte[] purAmount, byte[] stanNo, byte[] dataTime, byte[] expDate, byte[] trxRrn, byte[] authCode, byte[] rspCode, byte[] terminalId, byte[] schemeId, byte[] merchantId, byte[] addtlAmount, byte[] ecrrefno, byte[] version, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder outResp, byte[] outRespLen);

        /// <summary>
        /// Returns true only when the native call returns 0 and the decoded response code is in
        /// SuccessCode; every other path, including any exception, returns false with failure JSON
        /// in responseString.
        /// </summary>
        public bool doOperation(String Amount)
        {            
           
            Response resp = new Response();
            resp.message = new Message();
            try
            {
                // Parsing with the invariant culture makes '.' the decimal separator: "12.50"
                // becomes 1250, and "12.345" gives 1234.5, which Math.Round on decimal rounds to
                // even, 1234. A non-numeric amount throws and ends in the catch block.
                String AuthAmount = Convert.ToString(Math.Round(Convert.ToDecimal(Amount, CultureInfo.InvariantCulture) * 100), CultureInfo.InvariantCulture);

                // rlens passes the amount string's byte length to the native call in a single
                // byte.
                byte[] rlens = new byte[1];
                // The native call writes each field into these buffers; getString later decodes
                // them and drops the trailing zero bytes, so unwritten space reads as empty.
                byte[] panNo = new byte[23];
                byte[] trxRrn = new byte[13];
                byte[] stanNo = new byte[7];
                byte[] dataTime = new byte[13];
                byte[] expDate = new byte[5];
                byte[] terminalId = new byte[17];
                byte[] schemeId = new byte[3];
                byte[] merchantId = new byte[16];
                byte[] addtlAmount = new byte[13];
                byte[] version = new byte[10];
                byte[] ecrrefno = new byte[17];
                byte[] authCode = new byte[7];
                byte[] purAmount = new byte[13];
                byte[] rspCode = new byte[4];
                byte[] outRespLen = new byte[1];

                // The capacity is reserved up front because the native side writes into this
                // builder.
                StringBuilder outResp = new StringBuilder(15000);
                int trxType = 0;

                AuthAmount = AuthAmount + ";1;1!";//digitOnlyCount, decimalFlg,FixedDecimal

                byte[] abyteAmt = System.Text.Encoding.ASCII.GetBytes(AuthAmount);//amount ASCII

                // For "1250;1;1!" this sets rlens[0] to 9.
                rlens[0] = (byte)abyteAmt.Length;

                IntPtr res;
                res = new System.IntPtr();
                // A value containing '#' is treated the same as a missing one, and the next source
                // is tried.
                String comPort = getComFromAppData();
                if(string.IsNullOrEmpty(comPort) || comPort.Contains("#"))
                {
                    comPort = getComFromConfig();
                }
                if (string.IsNullOrEmpty(comPort) || comPort.Contains("#"))
                {
                    comPort = GetComOfDevice();
                }                
                // GetComOfDevice returns "" rather than null when it finds nothing, so comPort is
                // a string here.
                if (!comPort.Equals(string.Empty))
                {
                    log("DLL Request String::::" + AuthAmount);
                    // "COM3" becomes "3" and then port 3; text left over that is not a number
                    // makes Convert.ToInt16 throw, which ends in the catch block.
                    res = api_RequestCOMTrxn(Convert.ToInt16(comPort.ToUpper().Replace("COM", "")), 38400, 0, 8, 0, abyteAmt, rlens, trxType, panNo, purAmount, stanNo, dataTime, expDate, trxRrn, authCode, rspCode, terminalId, schemeId, merchantId, addtlAmount, ecrrefno, version, outResp, outRespLen);
                }
                else
                {                    
                    // Built directly as a JObject with the same status, reason and message.error
                    // shape that Response serializes to.
                    responseString = new JObject(new JProperty("status", "failure"), new JProperty("reason", "Could not connect to GeIdea device, Make sure the drivers are installed properly"), new JProperty("message", new JObject(new JProperty("error", "Could not connect to GeIdea device, Make sure the drivers are installed properly")))).ToString();
                    return false;
                }
                log(String.Format("DLL Result Code : {0}", res));
                // IntPtr.ToString gives the decimal value, so it can be compared with "0" here and
                // with the string keys of ErrorRespList.
                if (res.ToString().Equals("0"))
                {
                    
                    String RespCode = getString(rspCode);
                    log("DLL Response Code::::" + RespCode);
                    // Approval needs an exact string match with one entry of SuccessCode.
                    if (Array.IndexOf(SuccessCode, RespCode) > -1)
                    {
                        resp.status = "success";
                        resp.reason = "";
                        resp.message.CARD_NO = getString(panNo);
                        resp.message.CODE = RespCode;
                        String dateTime = getString(dataTime);
                        // Expects at least 12 characters: the first 8 become DATE and the next 4
                        // become TIME. A shorter value throws and ends in the catch block's
                        // failure result.
                        resp.message.DATE = dateTime.Substring(0, 8);
                        resp.message.TIME = dateTime.Substring(8, 4);
                        resp.message.STR_SET_AUTH_CODE = getString(authCode);
                        resp.message.STR_SET_RRN = getString(trxRrn);
                        // The keys are distinct, so at most one entry matches; if none matches,
                        // STR_SET_BATCH_NUMBER stays null.
                        foreach (KeyValuePair<String, String> kvp in CardTypeList)
                        {
                            String cardTyCode = getString(schemeId);
                            if (kvp.Key.Equals(cardTyCode))
                            {
                                resp.message.STR_SET_BATCH_NUMBER = kvp.Value;
                            }
                        }


                        // Json.NET includes null properties by default, so any Message fields left
                        // unset appear as null.
                        responseString = JsonConvert.SerializeObject(resp);
                        return true;
                    }
                    else
                    {
                        resp.status = "failure";
                        resp.reason = "Check GeIdea Device";
                        resp.message.error = "Check GeIdea Device";
                        responseString = JsonConvert.SerializeObject(resp);
                        return false;
                    }
                }
                else
                {
                    // If the return value is a key in ErrorRespList, its text replaces the generic
                    // reason; message.error keeps the generic text.
                    resp.status = "failure";
                    resp.reason = "Check GeIdea Device";
                    resp.message.error = "Check GeIdea Device";
                    foreach (KeyValuePair<String, String> kvp in ErrorRespList)
                    {
                        if (kvp.Key.Equals(res.ToString()))
                        {
                            resp.reason = kvp.Value;
                        }
                    }
                    responseString = JsonConvert.SerializeObject(resp);
                    return false;
                }

            }

            catch (Exception e)
            {
                log("Exception Occured::::" + e.Message);
                resp.status = "failure";
                resp.reason = "Check GeIdea Device";
                resp.message.error = "Check GeIdea Device";
                responseString = JsonConvert.SerializeObject(resp);
                return false;

            }
        }

        /// <summary>
        /// Decodes the whole buffer and then trims only trailing NUL padding; any bytes after an
        /// earlier NUL would stay in the result.
        /// </summary>
        private String getString(byte[] byteArray)
        {
            return Encoding.UTF8.GetString(byteArray).TrimEnd('\0');
        }

        /// <summary>
        /// Reads the port from the text after the first '=', so "port=COM4" gives "COM4". A file
        /// with no '=' makes the index throw, and the method then returns "", as it also does when
        /// the file is absent.
        /// </summary>
        public static string getComFromAppData()
        {
            
            try
            {
                if(File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvveVo\\GeIdea\\portConfig.config")))
                {
                    return File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvveVo\\GeIdea\\portConfig.config")).Split('=')[1];
                }
            }
            catch(Exception)
            {
                return "";
            }
            return "";
            
        }
       

        /// <summary>
        /// Response codes that doOperation treats as approval.
        /// </summary>
        private static String[] SuccessCode = { "000", "001", "003", "007", "087", "089", "400", "800" };

        /// <summary>
        /// Maps the two-letter scheme id from schemeId to the display name stored in
        /// STR_SET_BATCH_NUMBER.
        /// </summary>
        List<KeyValuePair<string, string>> CardTypeList = new List<KeyValuePair<string, string>>
        {
            new KeyValuePair<string, string>("P1", "mada/SPAN"),
            new KeyValuePair<string, string>("MC", "Master Card"),
            new KeyValuePair<string, string>("DM", "Maestro Card"),
            new KeyValuePair<string, string>("VC", "Visa Card"),
            new KeyValuePair<string, string>("AX", "American Express Card"),
            new KeyValuePair<string, string>("UP", "Union Pay"),
            new KeyValuePair<string, string>("GN", "GCCNET Card"),
            
        };

        /// <summary>
        /// Keyed by the string form of the native call's return value; the value becomes
        /// resp.reason on failure.
        /// </summary>
        List<KeyValuePair<string, string>> ErrorRespList = new List<KeyValuePair<string, string>>
        {
            new KeyValuePair<string, string>("-1", "Library Failed"),
            new KeyValuePair<string, string>("-2", "No Response Received"),
            new KeyValuePair<string, string>("-3", "Not able to open port"),
            new KeyValuePair<string, string>("-4", "Acknowledgment Failed"),
            new KeyValuePair<string, string>("1", "Terminal TMS not Loaded"),
            new KeyValuePair<string, string>("2", "Blocked Card"),
            new KeyValuePair<string, string>("3", "No Active Application Found"),
            new KeyValuePair<string, string>("4", "Card Read Error"),
            new KeyValuePair<string, string>("5", "Insert Card Only"),
            new KeyValuePair<string, string>("6", "Maximum Amount Reached"),
            new KeyValuePair<string, string>("7", "PIN Quit"),
            new KeyValuePair<string, string>("8", "User Cancelled or Timeout"),
            new KeyValuePair<string, string>("9", "Card Scheme not Supported"),
            new KeyValuePair<string, string>("10", "Terminal Busy"),
            new KeyValuePair<string, string>("11", "Paper Out"),
            new KeyValuePair<string, string>("12", "No Reconcillation Record Found"),
            new KeyValuePair<string, string>("13", "Transaction Cancelled"),
            new KeyValuePair<string, string>("14", "De-SAF Processing")

        };

       
        /// <summary>
        /// Loads the GeIdeaIntegration.config file from the folder of the executing assembly and
        /// returns its portNo app setting. The null-conditional operators make it return null when
        /// that setting is missing. It has no try block of its own, so its exceptions reach
        /// doOperation's catch.
        /// </summary>
        private String getComFromConfig()
        {
            String appFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            ConfigurationFileMap configFile = new ConfigurationFileMap(appFolder + "\\GeIdeaIntegration.config");
            Configuration config = ConfigurationManager.OpenMappedMachineConfiguration(configFile);
            return config.AppSettings?.Settings["portNo"]?.Value;
        }

        /// <summary>
        /// Queries WMI for serial ports and returns the DeviceID (such as "COM5") of the first port
        /// whose upper-cased Description equals the adapter name; returns "" if no port matches.
        /// </summary>
        private static string GetComOfDevice()
        {
            var  searcher = new ManagementObjectSearcher("Select * from Win32_SerialPort");
            ManagementObjectCollection collection = searcher.Get();      
            foreach (var item in collection)
            {
               
                if(item["Description"].ToString().ToUpper().Equals("USB-SERIAL CH340"))
                {
                    return item["DeviceID"].ToString();
                }
            }
            return "";
        }

        /// <summary>
        /// The empty finally block catches nothing, so an exception from the logger still reaches
        /// the caller.
        /// </summary>
        public static void log(string msg)
        {
            try
            {
                new clsLogs("geideas").info(msg);
            }
            finally
            {
            }
        }
    }

    /// <summary>
    /// Shape of the JSON written to responseString: status, reason and a nested message object.
    /// </summary>
    internal class Response
    {
        public String status { get; set; }
        public String reason { get; set; }
        public Message message { get; set; }
    }

    /// <summary>
    /// On success doOperation sets CARD_NO, CODE, DATE, TIME, STR_SET_AUTH_CODE, STR_SET_RRN and
    /// STR_SET_BATCH_NUMBER; on failure it sets only error. The other fields are not set here.
    /// </summary>
    internal class Message
    {
        public String error { get; set; }
        public String CODE { get; set; }
        public String DATE { get; set; }
        public String TIME { get; set; }
        public String STR_SET_RRN { get; set; }
        public String STR_SET_AUTH_CODE { get; set; }
        public String STR_SET_BATCH_NUMBER { get; set; }
        public String STRRSPSTAN { get; set; }
        public String CARD_NO { get; set; }
        public String CUST_NAME { get; set; }
        public String INVOICE_NO { get; set; }
    }

    namespace Model
    {
        /// <summary>
        /// String constants for the two result status values and the application name.
        /// </summary>
        public class Constants
        {
            public const String resFailure = "failure";
            public const String resSuccess = "success";
            public const string appName = "GeIdea"; 
        }
    }
}
