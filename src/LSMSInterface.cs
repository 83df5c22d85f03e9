/*
 * Talks to a line server over one TCP connection using a text request and reply protocol. Connect
 * opens the socket that every later call shares, so it must succeed first. Each request method
 * puts a five-digit request code and its arguments in a dictionary. Commond.BuildCmd turns that
 * into a ';'-separated frame ending in CRLF, and SendSocketMessage sends it and collects text up
 * to CRLF. The reply's first ';'-field is read as a JSON object whose ErrMsg or Result picks the
 * return value. Phonenumber alone uses BuildCmds and SendSocketMessages, which waits far longer.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace LSMSInterface
{
    // API method 
    public class LSMSApi
    {
        /// <summary>
        /// The single connection shared by every request. It is null until Connect runs and is
        /// replaced on each Connect. Requests must be made one at a time: each one drains, writes
        /// and reads this socket's stream, and takes the first CRLF-terminated text as its own
        /// answer.
        /// </summary>
        private Socket clientSocket = null; //客户端socket
        /// <summary>
        /// Returns true only when the new socket reports itself connected. On failure ErrMsg holds
        /// the exception text and the field still refers to the closed socket. Later requests then
        /// get the timeout text from SendSocketMessage until a Connect succeeds.
        /// </summary>
        public bool Connect(string ServerIP, int ServerPort, ref string ErrMsg)
        {
            try
            {
                // A new socket is created on every call. Any earlier socket is closed first.
                clientSocket?.Close();
                clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                // IPAddress.Parse accepts only numeric addresses, so host names fail. The socket
                // is IPv4 only, so an IPv6 literal fails at Connect. In both cases the exception
                // is caught, the socket closed, and false is returned with the reason in ErrMsg.
                IPAddress iip = IPAddress.Parse(ServerIP);
                IPEndPoint ip_end_point = new IPEndPoint(iip, ServerPort);
                // Blocks until the TCP handshake completes or fails. A refused or unreachable
                // server raises a SocketException, which the catch below turns into false.
                clientSocket.Connect(ip_end_point);
                // The result is IsConnect's: the socket's own connection state.
                return IsConnect(ref ErrMsg);
            }
            catch (Exception ex)
            {
                clientSocket?.Close();
                ErrMsg = ex.Message;
                return false;
            }
        }
        /// <summary>  
        /// 断开连接  
        /// </summary>  
        public bool DisConnect(ref string ErrMsg)
        {
            try
            {
                // Disconnect(true) leaves the socket object reusable, though Connect builds a
                // fresh socket anyway. Any exception gives false, including the
                // NullReferenceException when Connect was never called, and ErrMsg is left as it
                // was passed in.
                clientSocket.Disconnect(true);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>  
        /// 判断客户端连接状态  
        /// </summary>  
        public bool IsConnect(ref string ErrMsg)
        {
            try
            {
                // Connected reflects the state after the socket's most recent operation. A server
                // that has since closed the link still reads as connected until a send or receive
                // fails. Before any Connect the field is null and the catch returns false.
                return clientSocket.Connected;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Request 10000 carries only its code. The reply's first field is decoded and returned
        /// without being read as JSON, so a server ErrMsg comes back inside the returned text. On a
        /// timeout the caller gets the timeout text itself, without its trailing ';' and CRLF.
        /// </summary>
        public string GetAllLine()//构建Json
        {
            try
            {
                string Code = "10000";
                Dictionary<string, object> Parameters = new Dictionary<string, object>()
                {
                    {"Code",Code}
                };
                // The code appears twice in the frame: once as the second ';'-field and once as
                // the "Code" pair, since the dictionary also holds it.
                string CmdStr = Commond.BuildCmd(Code, Parameters);
                // When the server stays silent this blocks for about 12.6 s, and then the timeout
                // text comes back instead of an exception.
                string recvstr = SendSocketMessage(CmdStr);
                // Only the text before the first ';' is kept. Whatever follows, including the CRLF
                // terminator, is dropped.
                string[] res = recvstr.Split(';');
                return ConvertUnicodeToUtf8(res[0]);
            }
            catch (Exception ex)
            {
                // Every failure reaches the caller as a plain Exception that carries only the
                // original message, without the original type or stack trace.
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Request 10001, sent with the line name. Callers tell the outcomes apart by ErrMsg: when
        /// it is empty the return value is the decoded JSON reply, and when it is not, the return
        /// value is that same server message.
        /// </summary>
        public string GetAllStationByCurrentLine(string productline, out string ErrMsg)
        {
            try
            {
                string Code = "10001";
                ErrMsg = "";
                Dictionary<string, object> Parameters = new Dictionary<string, object>()
                {
                    {"Code",Code},
                    {"ProductLine",productline}
                };
                string CmdStr = Commond.BuildCmd(Code, Parameters);
                string recvstr = SendSocketMessage(CmdStr);
                string[] res = recvstr.Split(';');
                // res[0] must parse as a JSON object. The timeout text makes DeserializeObject
                // throw, blank text yields null and fails on the next line, and a JSON array fails
                // the cast. Each of these ends in the catch.
                JObject json = (JObject)JsonConvert.DeserializeObject(res[0]);
                // An empty ErrMsg, or a JSON null one, whose ToString is "", marks success. The
                // key must be present: a missing key gives null here, and the call ends in the
                // catch.
                if (json["ErrMsg"].ToString() == "")
                {
                    // Only a successful reply is decoded. In the else branch the ErrMsg text comes
                    // from the parsed JSON, whose escapes Json.NET has already resolved.
                    return ConvertUnicodeToUtf8(res[0]);
                }
                else
                {
                    ErrMsg = json["ErrMsg"].ToString();
                    return ErrMsg;
                }

            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Request 10002 works like GetAllLine: the first reply field is decoded and returned with
        /// no JSON check.
        /// </summary>
        public string GetAllExceptions()
        {
            try
            {
                string Code = "10002";
                Dictionary<string, object> Parameters = new Dictionary<string, object>()
                {
                    {"Code",Code}
                };
                string CmdStr = Commond.BuildCmd(Code, Parameters);
                string recvstr = SendSocketMessage(CmdStr);
                string[] res = recvstr.Split(';');

                return ConvertUnicodeToUtf8(res[0]);
            }
            catch (Exception ex)
            {

                throw new Exception(ex.Message);
            }

        }
        /// <summary>
        /// Request 10003 sends one value under "Exception". The result and ErrMsg follow the same
        /// pattern as GetAllStationByCurrentLine.
        /// </summary>
        public string GetAllExceptionByCurrentException(string exception, out string ErrMsg)
        {
            try
            {
                string Code = "10003";
                ErrMsg = "";
                Dictionary<string, object> Parameters = new Dictionary<string, object>()
                {
                    {"Code",Code},
                    {"Exception",exception}
                };
                string CmdStr = Commond.BuildCmd(Code, Parameters);
                string recvstr = SendSocketMessage(CmdStr);
                string[] res = recvstr.Split(';');
                JObject json = (JObject)JsonConvert.DeserializeObject(res[0]);
                if (json["ErrMsg"].ToString() == "")
                {
                    return ConvertUnicodeToUtf8(res[0]);
                }
                else
                {
                    ErrMsg = json["ErrMsg"].ToString();
                    return ErrMsg;
                }

            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Requests 10004 to 10007 send the same five fields (line, workstation, exception code, ID
        /// and checker) and differ only in their code. Each returns the decoded reply or the
        /// server's ErrMsg.
        /// </summary>
        public string GetAllExceptionsTriggerException(string productline, string workstation, string exceptioncode, string id, string checkpeople, out string ErrMsg)
        {
            try
            {
                string Code = "10004";
                ErrMsg = "";
                // The keys here are fixed and distinct, so Add cannot hit a duplicate. A null
                // argument is sent as an empty JSON string, because Quote converts null to "".
                Dictionary<string, object> Parameters = new Dictionary<string, object>();
                Parameters.Add("Code", Code);
                Parameters.Add("ProductLine", productline);
                Parameters.Add("WorkStation", workstation);
                Parameters.Add("ExceptionCode", exceptioncode);
                Parameters.Add("ID", id);
                Parameters.Add("CheckPeople", checkpeople);
                string CmdStr = Commond.BuildCmd(Code, Parameters);
                string recvstr = SendSocketMessage(CmdStr);
                string[] res = recvstr.Split(';');
                JObject json = (JObject)JsonConvert.DeserializeObject(res[0]);
                if (json["ErrMsg"].ToString() == "")
                {
                    return ConvertUnicodeToUtf8(res[0]);
                }
                else
                {
                    ErrMsg = json["ErrMsg"].ToString();
                    return ErrMsg;
                }

            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }
        /// <summary>
        /// Request 10005 sends the same fields and handles the reply in the same way as
        /// GetAllExceptionsTriggerException.
        /// </summary>
        public string GetAllExceptionsSignIn(string productline, string workstation, string exceptioncode, string id, string checkpeople, out string ErrMsg)
        {
            try
            {
                string Code = "10005";
                ErrMsg = "";
                Dictionary<string, object> Parameters = new Dictionary<string, object>();
                Parameters.Add("Code", Code);
                Parameters.Add("ProductLine", productline);
                Parameters.Add("WorkStation", workstation);
                Parameters.Add("ExceptionCode", exceptioncode);
                Parameters.Add("ID", id);
                Parameters.Add("CheckPeople", checkpeople);
                string CmdStr = Commond.BuildCmd(Code, Parameters);
                string recvstr = SendSocketMessage(CmdStr);
                string[] res = recvstr.Split(';');
                JObject json = (JObject)JsonConvert.DeserializeObject(res[0]);
                if (json["ErrMsg"].ToString() == "")
                {
                    return ConvertUnicodeToUtf8(res[0]);
                }
                else
                {
                    ErrMsg = json["ErrMsg"].ToString();
                    return ErrMsg;
                }

            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }
        /// <summary>
        /// Request 10006 sends the same five fields as the two methods above, under its own code.
        /// </summary>
        public string GetAllExceptionsRelieveException(string productline, string workstation, string exceptioncode, string id, string checkpeople, out string ErrMsg)
        {
            try
            {
                string Code = "10006";
                ErrMsg = "";
                Dictionary<string, object> Parameters = new Dictionary<string, object>();
                Parameters.Add("Code", Code);
                Parameters.Add("ProductLine", productline);
                Parameters.Add("WorkStation", workstation);
                Parameters.Add("ExceptionCode", exceptioncode);
                Parameters.Add("ID", id);
                Parameters.Add("CheckPeople", checkpeople);
                string CmdStr = Commond.BuildCmd(Code, Parameters);
                string recvstr = SendSocketMessage(CmdStr);
                string[] res = recvstr.Split(';');
                JObject json = (JObject)JsonConvert.DeserializeObject(res[0]);
                if (json["ErrMsg"].ToString() == "")
                {
                    return ConvertUnicodeToUtf8(res[0]);
                }
                else
                {
                    ErrMsg = json["ErrMsg"].ToString();
                    return ErrMsg;
                }

            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }
        /// <summary>
        /// Request 10007, the last of the four requests with five identical fields.
        /// </summary>
        public string GetAllExceptionsProductionConfirmation(string productline, string workstation, string exceptioncode, string id, string checkpeople, out string ErrMsg)
        {
            try
            {
                string Code = "10007";
                ErrMsg = "";
                Dictionary<string, object> Parameters = new Dictionary<string, object>();
                Parameters.Add("Code", Code);
                Parameters.Add("ProductLine", productline);
                Parameters.Add("WorkStation", workstation);
                Parameters.Add("ExceptionCode", exceptioncode);
                Parameters.Add("ID", id);
                Parameters.Add("CheckPeople", checkpeople);
                string CmdStr = Commond.BuildCmd(Code, Parameters);
                string recvstr = SendSocketMessage(CmdStr);
                string[] res = recvstr.Split(';');
                JObject json = (JObject)JsonConvert.DeserializeObject(res[0]);
                if (json["ErrMsg"].ToString() == "")
                {
                    return ConvertUnicodeToUtf8(res[0]);
                }
                else
                {
                    ErrMsg = json["ErrMsg"].ToString();
                    return ErrMsg;
                }
            }
            catch (Exception ex)
            {

                throw new Exception(ex.Message);
            }
        }
        /// <summary>
        /// Request 10008 sends only the line name, under ProductLine.
        /// </summary>
        public string GetAllProduct(string productline, out string ErrMsg)
        {
            try
            {
                string Code = "10008";
                ErrMsg = "";
                Dictionary<string, object> Parameters = new Dictionary<string, object>()
                {
                    {"Code",Code},
                    {"ProductLine",productline}
                };
                string CmdStr = Commond.BuildCmd(Code, Parameters);
                string recvstr = SendSocketMessage(CmdStr);
                string[] res = recvstr.Split(';');
                JObject json = (JObject)JsonConvert.DeserializeObject(res[0]);
                if (json["ErrMsg"].ToString() == "")
                {
                    return ConvertUnicodeToUtf8(res[0]);
                }
                else
                {
                    ErrMsg = json["ErrMsg"].ToString();
                    return ErrMsg;
                }
            }
            catch (Exception ex)
            {

                throw new Exception(ex.Message);
            }

        }
        /// <summary>
        /// Request 10009. The alarmcode argument travels under the key ExceptionCode and userid
        /// under Userid. The reply is checked through ErrMsg like the other queries.
        /// </summary>
        public string GetRoleNameByUserid(string userid, string productline, string alarmcode, string buttoncode, out string ErrMsg)
        {
            try
            {
                string Code = "10009";
                ErrMsg = "";
                Dictionary<string, object> Parameters = new Dictionary<string, object>()
                {
                    {"Code",Code},
                    {"Userid",userid},
                    {"ProductLine",productline},
                    {"ExceptionCode",alarmcode},
                    {"ButtonCode",buttoncode}
                };
                string CmdStr = Commond.BuildCmd(Code, Parameters);
                string recvstr = SendSocketMessage(CmdStr);
                string[] res = recvstr.Split(';');
                JObject json = (JObject)JsonConvert.DeserializeObject(res[0]);
                if (json["ErrMsg"].ToString() == "")
                {
                    return ConvertUnicodeToUtf8(res[0]);
                }
                else
                {
                    ErrMsg = json["ErrMsg"].ToString();
                    return ErrMsg;
                }
            }
            catch (Exception ex)
            {

                throw new Exception(ex.Message);
            }

        }
        /// <summary>
        /// Request 10010 sends the parent code under the key Pcode.
        /// </summary>
        public string GetChildCodeByParentCode(string Parentcode, out string ErrMsg)
        {
            try
            {
                string Code = "10010";
                ErrMsg = "";
                Dictionary<string, object> Parameters = new Dictionary<string, object>()
                {
                    {"Code",Code},
                    {"Pcode",Parentcode}
                };
                string CmdStr = Commond.BuildCmd(Code, Parameters);
                string recvstr = SendSocketMessage(CmdStr);
                string[] res = recvstr.Split(';');
                JObject json = (JObject)JsonConvert.DeserializeObject(res[0]);
                if (json["ErrMsg"].ToString() == "")
                {
                    return ConvertUnicodeToUtf8(res[0]);
                }
                else
                {
                    ErrMsg = json["ErrMsg"].ToString();
                    return ErrMsg;
                }
            }
            catch (Exception ex)
            {

                throw new Exception(ex.Message);
            }
        }
        /// <summary>
        /// Request 10011 sends the same "Exception" field as GetAllExceptionByCurrentException,
        /// under a different code.
        /// </summary>
        public string GetAllExceptionByCurrentExceptions(string exception, out string ErrMsg)
        {
            try
            {
                string Code = "10011";
                ErrMsg = "";
                Dictionary<string, object> Parameters = new Dictionary<string, object>()
                {
                    {"Code",Code},
                    {"Exception",exception}
                };
                string CmdStr = Commond.BuildCmd(Code, Parameters);
                string recvstr = SendSocketMessage(CmdStr);
                string[] res = recvstr.Split(';');
                JObject json = (JObject)JsonConvert.DeserializeObject(res[0]);
                if (json["ErrMsg"].ToString() == "")
                {
                    return ConvertUnicodeToUtf8(res[0]);
                }
                else
                {
                    ErrMsg = json["ErrMsg"].ToString();
                    return ErrMsg;
                }

            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }
        /// <summary>
        /// Request 10012 sends the line name as ProductLine, as GetAllStationByCurrentLine does.
        /// </summary>
        public string GetAllCodeByCurrentLine(string currentlinename, out string ErrMsg)
        {
            try
            {
                string Code = "10012";
                ErrMsg = "";
                Dictionary<string, object> Parameters = new Dictionary<string, object>()
                {
                    {"Code",Code},
                    {"ProductLine",currentlinename}
                };
                string CmdStr = Commond.BuildCmd(Code, Parameters);
                string recvstr = SendSocketMessage(CmdStr);
                string[] res = recvstr.Split(';');
                JObject json = (JObject)JsonConvert.DeserializeObject(res[0]);
                if (json["ErrMsg"].ToString() == "")
                {
                    return ConvertUnicodeToUtf8(res[0]);
                }
                else
                {
                    ErrMsg = json["ErrMsg"].ToString();
                    return ErrMsg;
                }

            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }
        /// <summary>
        /// Request 10013 sends the code under CurrentCode.
        /// </summary>
        public string GetCurrentCodeLevel(string currentcode, out string ErrMsg)
        {
            try
            {
                string Code = "10013";
                ErrMsg = "";
                Dictionary<string, object> Parameters = new Dictionary<string, object>()
                {
                    {"Code",Code},
                    {"CurrentCode",currentcode}
                };
                string CmdStr = Commond.BuildCmd(Code, Parameters);
                string recvstr = SendSocketMessage(CmdStr);
                string[] res = recvstr.Split(';');
                JObject json = (JObject)JsonConvert.DeserializeObject(res[0]);
                if (json["ErrMsg"].ToString() == "")
                {
                    return ConvertUnicodeToUtf8(res[0]);
                }
                else
                {
                    ErrMsg = json["ErrMsg"].ToString();
                    return ErrMsg;
                }

            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }
        /// <summary>
        /// Requests 11000 to 11003 write records and judge the reply by Result instead of ErrMsg.
        /// Only "OK" counts as success, and then the undecoded first field is returned with ErrMsg
        /// empty. Counts and times are passed as strings and sent as JSON strings, not numbers.
        /// </summary>
        public string SetCountInfoToSQL(string productline, string model, string shift, string workorder, string project, string okcount, string ngcount, string time, out string ErrMsg)
        {
            try
            {
                string Code = "11000";
                ErrMsg = "";
                Dictionary<string, object> Parameters = new Dictionary<string, object>()
                {
                    {"Code",Code},
                    {"ProductLine",productline},
                    {"ProductModel",model},
                    {"Shift",shift},
                    {"WorkOrder",workorder},
                    {"Project",project},
                    {"okcount",okcount},
                    {"ngcount",ngcount},
                    {"Time",time}
                };
                string CmdStr = Commond.BuildCmd(Code, Parameters);
                string recvstr = SendSocketMessage(CmdStr);
                string[] res = recvstr.Split(';');
                JObject json = (JObject)JsonConvert.DeserializeObject(res[0]);
                // The comparison is case-sensitive, so "ok" takes the else branch. A missing
                // Result key ends in the catch. If Result is not OK and ErrMsg is empty, both the
                // return value and ErrMsg are empty.
                if (json["Result"].ToString() == "OK")
                {
                    // Returned as received, so backslash-u escapes stay in place here, unlike in
                    // the decoded query replies.
                    return res[0];
                }
                else
                {
                    ErrMsg = json["ErrMsg"].ToString();
                    return ErrMsg;
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }
        /// <summary>
        /// Request 11001. The key "actual number" contains a space and is sent exactly so; quoting
        /// keeps it a single JSON key.
        /// </summary>
        public string SetPeopleHourToSQL(string productline, string model, string shift, string actualnumber, string absenteeism, string workhours, string overtime, string losstime, out string ErrMsg)
        {
            try
            {
                string Code = "11001";
                ErrMsg = "";
                Dictionary<string, object> Parameters = new Dictionary<string, object>()
                {
                    {"Code",Code},
                    {"ProductLine",productline},
                    {"ProductModel",model},
                    {"Shift",shift},
                    {"actual number",actualnumber},
                    {"absenteeism",absenteeism},
                    {"workhours",workhours},
                    {"overtime",overtime},
                    {"losstime",losstime}
                };
                string CmdStr = Commond.BuildCmd(Code, Parameters);
                string recvstr = SendSocketMessage(CmdStr);
                string[] res = recvstr.Split(';');
                JObject json = (JObject)JsonConvert.DeserializeObject(res[0]);
                if (json["Result"].ToString() == "OK")
                {
                    return res[0];
                }
                else
                {
                    ErrMsg = json["ErrMsg"].ToString();
                    return ErrMsg;
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }
        /// <summary>
        /// Request 11002 adds the abnormal code, the loss cause, the time, the workstation and
        /// AndoID to the line, model and shift fields.
        /// </summary>
        public string SetExeptionLossToSQL(string productline, string model, string shift, string actualnumber, string abnormalcode, string causeOfloss, string time, string workstationname, string andoid, out string ErrMsg)
        {
            try
            {
                string Code = "11002";
                ErrMsg = "";
                Dictionary<string, object> Parameters = new Dictionary<string, object>()
                {
                    {"Code",Code},
                    {"ProductLine",productline},
                    {"ProductModel",model},
                    {"Shift",shift},
                    {"actual number",actualnumber},
                    {"abnormalcode",abnormalcode},
                    {"CauseOfloss",causeOfloss},
                    {"Time",time},
                    {"WorkStation",workstationname},
                    {"AndoID",andoid}
                };
                string CmdStr = Commond.BuildCmd(Code, Parameters);
                string recvstr = SendSocketMessage(CmdStr);
                string[] res = recvstr.Split(';');
                JObject json = (JObject)JsonConvert.DeserializeObject(res[0]);
                if (json["Result"].ToString() == "OK")
                {
                    return res[0];
                }
                else
                {
                    ErrMsg = json["ErrMsg"].ToString();
                    return ErrMsg;
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }
        /// <summary>
        /// Request 11003 carries the time breakdown, the OK and NG counts and cttime, all as JSON
        /// strings.
        /// </summary>
        public string SetProductionEfficiencyToSQL(string productline, string model, string shift, string totaltime, string scheduleddowntime, string usetime, string unscheduleddowntime, string optime, string okcount, string ngcount, string cttime, out string ErrMsg)
        {
            try
            {
                string Code = "11003";
                ErrMsg = "";
                Dictionary<string, object> Parameters = new Dictionary<string, object>()
                {
                    {"Code",Code},
                    {"ProductLine",productline},
                    {"ProductModel",model},
                    {"Shift",shift},
                    {"totaltime",totaltime},
                    {"scheduleddowntime",scheduleddowntime},
                    {"usetime",usetime},
                    {"unscheduleddowntime",unscheduleddowntime},
                    {"optime",optime},
                    {"okcount",okcount},
                    {"ngcount",ngcount},
                    {"cttime",cttime}
                };
                string CmdStr = Commond.BuildCmd(Code, Parameters);
                string recvstr = SendSocketMessage(CmdStr);
                string[] res = recvstr.Split(';');
                JObject json = (JObject)JsonConvert.DeserializeObject(res[0]);
                if (json["Result"].ToString() == "OK")
                {
                    return res[0];
                }
                else
                {
                    ErrMsg = json["ErrMsg"].ToString();
                    return ErrMsg;
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }
        /// <summary>
        /// Request 12005 with caller-chosen fields: each row of info gives a key in column 0 and a
        /// value in column 1. The array needs at least two columns, and any further columns are
        /// ignored. A null key, a repeated key or the key Code, which is already present, makes Add
        /// throw, and the catch rethrows that. With zero rows only the code is sent.
        /// </summary>
        public string Test(string[,] info, out string ErrMsg)
        {
            try
            {
                string Code = "12005";
                ErrMsg = "";
                Dictionary<string, object> Parameters = new Dictionary<string, object>()
                {
                    {"Code",Code}
                };
                for (int i = 0; i < info.GetLength(0); i++)//GetLength(0)row
                {
                    Parameters.Add(info[i, 0], info[i, 1]);
                }
                string CmdStr = Commond.BuildCmd(Code, Parameters);
                string recvstr = SendSocketMessage(CmdStr);
                string[] res = recvstr.Split(';');
                JObject json = (JObject)JsonConvert.DeserializeObject(res[0]);
                if (json["Result"].ToString() == "OK")
                {
                    return res[0];
                }
                else
                {
                    ErrMsg = json["ErrMsg"].ToString();
                    return ErrMsg;
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }
        /// <summary>
        /// Requests 12001 to 12004 handle packages. They check Result like the write requests, but
        /// they return the first field decoded, as the queries do.
        /// </summary>
        public string GetNewPackage(string productline, string model, out string ErrMsg)
        {
            try
            {
                string Code = "12001";
                ErrMsg = "";
                Dictionary<string, object> Parameters = new Dictionary<string, object>()
                {
                    {"Code",Code},
                    {"ProductLine",productline},
                    {"ProductModel",model}
                };
                string CmdStr = Commond.BuildCmd(Code, Parameters);
                string recvstr = SendSocketMessage(CmdStr);
                string[] res = recvstr.Split(';');
                JObject json = (JObject)JsonConvert.DeserializeObject(res[0]);
                if (json["Result"].ToString() == "OK")
                {
                    return ConvertUnicodeToUtf8(res[0]);
                }
                else
                {
                    ErrMsg = json["ErrMsg"].ToString();
                    return ErrMsg;
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }
        /// <summary>
        /// Request 12002 sends the serial number under SNR, together with the package number, model
        /// and line.
        /// </summary>
        public string BookProduct(string serialnum, string packagenum, string model, string line, out string ErrMsg)
        {
            try
            {
                string Code = "12002";
                ErrMsg = "";
                Dictionary<string, object> Parameters = new Dictionary<string, object>()
                {
                    {"Code",Code},
                    {"SNR",serialnum},
                    {"Packagenum",packagenum},
                    {"Model",model},
                    {"Line",line}
                };
                string CmdStr = Commond.BuildCmd(Code, Parameters);
                string recvstr = SendSocketMessage(CmdStr);
                string[] res = recvstr.Split(';');
                JObject json = (JObject)JsonConvert.DeserializeObject(res[0]);
                if (json["Result"].ToString() == "OK")
                {
                    return ConvertUnicodeToUtf8(res[0]);
                }
                else
                {
                    ErrMsg = json["ErrMsg"].ToString();
                    return ErrMsg;
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }
        /// <summary>
        /// Request 12003 sends only the serial and package numbers.
        /// </summary>
        public string UnbookPackage(string serialnum, string packagenum, out string ErrMsg)
        {
            try
            {
                string Code = "12003";
                ErrMsg = "";
                Dictionary<string, object> Parameters = new Dictionary<string, object>()
                {
                    {"Code",Code},
                    {"SNR",serialnum},
                    {"Packagenum",packagenum},
                };
                string CmdStr = Commond.BuildCmd(Code, Parameters);
                string recvstr = SendSocketMessage(CmdStr);
                string[] res = recvstr.Split(';');
                JObject json = (JObject)JsonConvert.DeserializeObject(res[0]);
                if (json["Result"].ToString() == "OK")
                {
                    return ConvertUnicodeToUtf8(res[0]);
                }
                else
                {
                    ErrMsg = json["ErrMsg"].ToString();
                    return ErrMsg;
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }
        /// <summary>
        /// Request 12004 sends the same four fields as BookProduct, under its own code.
        /// </summary>
        public string Tiltingpackage(string serialnum, string packagenum, string model, string line, out string ErrMsg)
        {
            try
            {
                string Code = "12004";
                ErrMsg = "";
                Dictionary<string, object> Parameters = new Dictionary<string, object>()
                {
                    {"Code",Code},
                    {"SNR",serialnum},
                    {"Packagenum",packagenum},
                    {"Model",model},
                    {"Line",line}
                };
                string CmdStr = Commond.BuildCmd(Code, Parameters);
                string recvstr = SendSocketMessage(CmdStr);
                string[] res = recvstr.Split(';');
                JObject json = (JObject)JsonConvert.DeserializeObject(res[0]);
                if (json["Result"].ToString() == "OK")
                {
                    return ConvertUnicodeToUtf8(res[0]);
                }
                else
                {
                    ErrMsg = json["ErrMsg"].ToString();
                    return ErrMsg;
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        #region Socket

        /// <summary>  
        /// 发送消息 (Json)
        /// </summary>  
        /// <param name="Cmd"></param>  
        private string SendSocketMessage(string Cmd)
        {

            try
            {
                string recv_str = "";

                // Replies are read in 1024-byte chunks. One decoder reads them all, so a multi-byte
                // UTF-8 character split across two reads is rejoined.
                byte[] buf = new byte[1024];
                Decoder decoder = System.Text.Encoding.UTF8.GetDecoder();
                // GetMaxCharCount covers the worst case, 1025 chars for 1024 bytes, which includes
                // a character carried over from the previous read. One buffer therefore serves
                // every pass.
                char[] chars = new char[System.Text.Encoding.UTF8.GetMaxCharCount(buf.Length)];
                byte[] inputBuffer = System.Text.Encoding.UTF8.GetBytes(Cmd);
                // What is already waiting came after an earlier command gave up: it is no answer
                // to this one.
                while (clientSocket.Available > 0)
                {
                    // Available was positive, so this Receive returns at once. The bytes are
                    // thrown away.
                    clientSocket.Receive(buf);
                }
                // The request goes out with no length prefix; the CRLF at the end of the frame is
                // all that marks its end.
                clientSocket.Send(inputBuffer);
                // Set after sending, this 2000 ms limit applies to every Receive below and stays
                // on the socket.
                clientSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 2000);
                int revcnt = 0;
                // At most six passes are made: revcnt reaches 6 on the sixth pass and ends the
                // loop. With a silent server each pass waits 2000 ms and then sleeps 100 ms, about
                // 12.6 s in all.
                while (true)
                {
                    int received = 0;
                    try
                    {
                        // A timeout is caught here and leaves received at 0. That pass then adds
                        // nothing to recv_str and the loop goes on. Any other socket error goes to
                        // the caller.
                        received = clientSocket.Receive(buf);
                    }
                    catch (SocketException ex) when (ex.SocketErrorCode == SocketError.TimedOut)
                    {
                    }
                    // received is also 0 when the server has closed the connection. Receive then
                    // returns at once, and the six passes take only about 0.6 s.
                    recv_str += new string(chars, 0, decoder.GetChars(buf, 0, received, chars, 0));
                    // The check looks at all text so far, so a CRLF split across two reads is
                    // still found. Bytes after the CRLF in the same read stay in the returned
                    // string, and the callers' split on ';' drops them.
                    if (recv_str.Contains("\r\n"))
                    {
                        return recv_str;
                    }
                    System.Threading.Thread.Sleep(100);
                    revcnt++;
                    if (revcnt > 5)
                        break;
                }
                if (!recv_str.Contains("\r\n"))
                {
                    // Partial text without a CRLF is discarded and replaced by the same timeout
                    // text the catch returns, so callers see one shape for every timeout.
                    recv_str = "服务器反馈超时;\r\n";
                }
                return recv_str;
            }
            catch (Exception ex) when (!(ex is SocketException socket) || socket.SocketErrorCode == SocketError.TimedOut)
            {
                // Reached for failures that are not socket errors, such as a null or closed
                // socket, and for a timed-out socket operation. Other SocketExceptions, such as a
                // reset connection, go to the request method, which rethrows them.
                return "服务器反馈超时;\r\n";
            }
        }
        #endregion

        #region public Method
        /// <summary>
        /// Replaces each backslash-u escape followed by four hex digits, in either case, with the
        /// character it names, and leaves other text alone. For example, backslash-u0041 followed
        /// by B becomes AB. Null or empty input returns an empty string.
        /// </summary>
        public static string ConvertUnicodeToUtf8(string unicode)
        {
            if (string.IsNullOrEmpty(unicode))
            {
                return string.Empty;
            }
            Regex reg = new Regex(@"\\u([0-9A-F]{4})", RegexOptions.IgnoreCase | RegexOptions.Compiled);
            // The four hex digits are read as a 16-bit number and become one char. A character
            // outside the Basic Multilingual Plane therefore arrives as two escapes that decode to
            // a surrogate pair.
            return reg.Replace(unicode, p => Convert.ToChar(Convert.ToUInt16(p.Result("$1"), 16)).ToString());
        }

        #endregion

        /// <summary>
        /// Only Phonenumber calls this. It works like SendSocketMessage, with these differences: a
        /// timed-out pass retries the receive once, two timeouts in a row end the call with the
        /// timeout text, up to 601 passes are made, and if the passes run out the partial text is
        /// returned as it is.
        /// </summary>
        private string SendSocketMessages(string Cmd)
        {

            try
            {
                string recv_str = "";

                byte[] buf = new byte[1024];
                Decoder decoder = System.Text.Encoding.UTF8.GetDecoder();
                char[] chars = new char[System.Text.Encoding.UTF8.GetMaxCharCount(buf.Length)];
                byte[] inputBuffer = System.Text.Encoding.UTF8.GetBytes(Cmd);
                while (clientSocket.Available > 0)
                {
                    clientSocket.Receive(buf);
                }
                clientSocket.Send(inputBuffer);
                clientSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 2000);
                int revcnt = 0;
                while (true)
                {
                    int received;
                    try
                    {
                        received = clientSocket.Receive(buf);
                    }
                    catch (SocketException ex) when (ex.SocketErrorCode == SocketError.TimedOut)
                    {
                        // On a timeout the receive is tried once more. If that second attempt also
                        // times out, control leaves the loop for the outer catch, which returns the
                        // timeout text. Any other socket error goes to the caller.
                        received = clientSocket.Receive(buf);
                    }
                    recv_str += new string(chars, 0, decoder.GetChars(buf, 0, received, chars, 0));
                    if (recv_str.Contains("\r\n"))
                    {
                        return recv_str;
                    }
                    System.Threading.Thread.Sleep(100);
                    revcnt++;
                    // A silent server ends the call after about 4 s through the two timeouts. A
                    // server that closes the link makes Receive return 0 each time, so 601 passes
                    // of 100 ms take about 60 s before the partial text is returned.
                    if (revcnt > 600)
                        break;
                }
                // Unlike in SendSocketMessage, text without a CRLF is returned as it is, and may
                // be empty.
                return recv_str;
            }
            catch (Exception ex) when (!(ex is SocketException socket) || socket.SocketErrorCode == SocketError.TimedOut)
            {
                return "服务器反馈超时;\r\n";
            }
        }
        /// <summary>
        /// Sends the info rows as a brace-wrapped object through BuildCmds. No Code entry is added,
        /// and the reply comes back raw, CRLF included, with no JSON check and ErrMsg empty. The
        /// key rules of Test apply. Empty info makes BuildCmds throw, and that exception is
        /// rethrown here.
        /// </summary>
        public string Phonenumber(string[,] info, out string ErrMsg)
        {
            try
            {
                string Code = "12006";
                ErrMsg = "";
                Dictionary<string, object> Parameters = new Dictionary<string, object>();
                for (int i = 0; i < info.GetLength(0); i++)//GetLength(0)row
                {
                    Parameters.Add(info[i, 0], info[i, 1]);
                }
                string CmdStr = Commond.BuildCmds(Code, Parameters);
                string recvstr = SendSocketMessages(CmdStr);
                return recvstr;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }
    }
    /// <summary>
    /// Builds the outgoing request text. Both builders quote every key and value through Quote,
    /// join the pairs with commas and end the text with Cmd_End.
    /// </summary>
    public static class Commond
    {
        /// <summary>
        /// Sent as the three literal characters 0, 2 and h, not as a control byte.
        /// </summary>
        private const string Cmd_STX = "02h";
        private const string Cmd_End = "\r\n";
        /// <summary>
        /// For example, code 10001 with Code=10001 and ProductLine=L1 gives
        /// 02h;10001;"Code":"10001","ProductLine":"L1"; followed by CRLF. The pairs are not wrapped
        /// in braces.
        /// </summary>
        public static string BuildCmd(string Code, Dictionary<string, object> Parameters)
        {
            string Cmd = Cmd_STX + ";" + Code + ";";
            foreach (var pair in Parameters)
            {
                // Keys and values are written as JSON strings (see Quote), so a value that holds a
                // double quote or ';' stays inside its own field.
                Cmd += Quote(pair.Key) + ":" + Quote(pair.Value) + ",";
            }
            // Removing the last character drops the trailing comma. With no parameters it drops
            // the ';' after the code instead, and the result is still 02h, the code and ';' plus
            // CRLF.
            Cmd = Cmd.Substring(0, Cmd.Length - 1) + ";" + Cmd_End;
            return Cmd;
        }
        public static string BuildCmds(string Code, Dictionary<string, object> Parameters)
        {
            string Cmd = "";
            foreach (var pair in Parameters)
            {
                Cmd += Quote(pair.Key) + ":" + Quote(pair.Value) + ",";
            }
            // The last character is the trailing comma only when there is at least one pair. With
            // none, Cmd is empty and Substring(0, -1) throws ArgumentOutOfRangeException. For
            // example, a=1 gives {"a":"1"} plus CRLF.
            Cmd = "{" + Cmd.Substring(0, Cmd.Length - 1) + "}" + Cmd_End;
            return Cmd;
        }
        /// <summary>
        /// The text as a JSON string: quotes, backslashes and control characters escaped, and ';'
        /// written as \u003b, since the frame's fields are split on it. A null value gives "".
        /// </summary>
        private static string Quote(object Text)
        {
            return JsonConvert.ToString(Convert.ToString(Text)).Replace(";", "\\u003b");
        }
    }
    
}
