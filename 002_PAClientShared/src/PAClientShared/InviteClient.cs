/*
 * Sends invite requests to the cloud site's Invite.ashx handler, choosing the operation through
 * the t query value, posting a JSON-serialized dtoInvite and turning a successful reply body into
 * a dtoResult. SendInvite first signs the invite's CircleID with the configured RSA private key
 * and sends the signature along with the invite. SendSMS and GetPhoneNumberHint post only an
 * invite ID. Each method catches every exception, logs it and returns a dtoResult whose
 * MessageText describes the problem, so callers inspect the result instead of handling exceptions.
 */
using System;
using System.Diagnostics;
using System.Linq.Expressions;
using System.Net;
using System.Security.Cryptography;
using System.Text;

using MessagesPCL;

using static PAClientShared.G;

using Newtonsoft.Json;

namespace PAClientShared
{
    public static class InviteClient
    {
        private static IPALog m_log;
        static IPALog log
        {
            get
            {
                if (m_log == null)
                {
                    m_log = Logging.GetClassLogger();
                }
                return m_log;
            }
        }

        public static dtoResult SendInvite(dtoInvite dto)
        {
            dtoResult result = new dtoResult();
            // UnBlockUI is set before anything can fail, so the missing-key, non-OK and exception
            // paths all return with it true.
            result.UnBlockUI = true;
            try
            {
                log.InfoFormat("{0} email:{1} smsNumber:{2} inviteID:{3}", new StackFrame().GetMethod().Name, dto.EmailAddress, dto.SMSNumber, dto.InviteID );

                string url = string.Format(@"{0}/Invite.ashx?t={1}", FendaDorConfig.CloudWebsiteBaseUri, "invite-send");

                string privateKey = FendaDorConfig.PrivateKey;
                // Without a private key nothing is signed or sent, and the error is passed to
                // Logging.LogSetErrorMessage together with the result.
                if (privateKey == null)
                {
                    Logging.LogSetErrorMessage(log, result, "The local security configuration is invalid. Invite cannot be sent.");
                }
                else
                {
                    // create verification hash based on CircleID
                    using (RSACryptoServiceProvider rsaAlice = new RSACryptoServiceProvider(PaCryptoConstants.RSA2kBits))
                    {
                        // Convert the message to a byte array.
                        byte[] byteMessage = Encoding.UTF8.GetBytes(dto.CircleID);

                        // The key is read as an RSA XML key string, so a malformed one throws here
                        // and is handled by the catch below.
                        rsaAlice.FromXmlString(privateKey);
                        // The UTF-8 bytes of CircleID are signed with SHA-512, and the Base64
                        // signature goes into SignatureCheck before dto is serialized, so it
                        // travels in the request body.
                        byte[] signedMessage = rsaAlice.SignData(byteMessage, CryptoConfig.MapNameToOID("SHA512"));
                        dto.SignatureCheck = Convert.ToBase64String(signedMessage);
                    }
                    WebResponseInfo wri = PaWebRequest.CallJsonUri(url, JsonConvert.SerializeObject( dto ));
                    if (wri.StatusCode == HttpStatusCode.OK)
                    {
                        // The server's reply replaces the local result entirely, so CircleName and
                        // UnBlockUI have to be set again on top of it afterwards.
                        result = JsonConvert.DeserializeObject<dtoResult>(wri.Body);
                        result.StringData1 = dto.CircleName;
                        result.UnBlockUI = true;
                    }
                    else
                    {
                        // A non-OK reply is not deserialized, and the HTTP status code, such as
                        // NotFound, is reported in the message instead.
                        result.MessageText = string.Format( "There was a problem sending the invite. Additional Information: {0} ", wri.StatusCode);
                    }
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException( log, ex );
                result.MessageText =  "There was a problem sending the invite.\r\n\r\n" + ex.Message;
                result.Result = false;
                // A WebException whose message matches 'unable to connect' gets a message about
                // the unreachable server, while other exceptions keep ex.Message in the text.
                if (ex is WebException && ((WebException)ex).Message.ContainsInsensitive("unable to connect"))
                {
                    result.MessageText = "There was a problem sending the invite.\r\n\r\nThe invite server could not be contacted.";
                }
            }
            return result;
        }

        public static dtoResult SendSMS(string inviteID)
        {
            // Unlike SendInvite, nothing is signed here and UnBlockUI is never set.
            dtoResult result = new dtoResult();
            try
            {
                log.InfoFormat("{0} inviteID:{1}", new StackFrame().GetMethod().Name, inviteID );

                string url = string.Format(@"{0}/Invite.ashx?t={1}", FendaDorConfig.CloudWebsiteBaseUri, "sms-send" );

                dtoInvite dtoInvite = new dtoInvite
                {
                    InviteID = inviteID
                };

                WebResponseInfo wri = PaWebRequest.CallJsonUri(url, JsonConvert.SerializeObject(dtoInvite));
                if (wri.StatusCode == HttpStatusCode.OK)
                {
                    result = JsonConvert.DeserializeObject<dtoResult>(wri.Body);
                }
                else
                {
                    result.MessageText = string.Format("There was a problem sending the invite. Additional Information: {0} ", wri.StatusCode);
                }
            }
            catch (Exception ex)
            {
                result.MessageText = string.Format( "There was a problem sending the SMS. Additional Information: {0} ", ex.Message);
                EH.StdLogException(log, ex, new object[] {ReflectionHelper.PrintNameVal(() => inviteID, false)});
            }
            return result;
        }

        public static dtoResult GetPhoneNumberHint(string inviteID)
        {
            dtoResult result = new dtoResult();
            try
            {
                log.InfoFormat("{0} {1}", new StackFrame().GetMethod().Name, ReflectionHelper.PrintNameVal(()=>inviteID, false));

                string url = string.Format(@"{0}/Invite.ashx?t={1}", FendaDorConfig.CloudWebsiteBaseUri, "invite-phone-hint" );

                // The ID is upper-cased and stripped of spaces before posting, so 'ab c12' is sent
                // as 'ABC12', and a null inviteID throws here and ends in the catch.
                inviteID = inviteID.ToUpper().Replace(" ", "");

                dtoInvite dtoInvite = new dtoInvite
                {
                    InviteID = inviteID
                };

                WebResponseInfo wri = PaWebRequest.CallJsonUri(url, JsonConvert.SerializeObject(dtoInvite));
                if (wri.StatusCode == HttpStatusCode.OK)
                {
                    result = JsonConvert.DeserializeObject<dtoResult>(wri.Body);
                }
                else
                {
                    // Messages from this method name the operation 'invite-phone-hint' followed by
                    // the status code or exception text.
                    result.MessageText = string.Format("{0}\r\n\r\nAdditional Information: {1} ", "invite-phone-hint", wri.StatusCode);
                }
            }
            catch (Exception ex)
            {
                result.MessageText = string.Format("{0}\r\n\r\nAdditional Information: {1} ", "invite-phone-hint", ex.Message);
                EH.StdLogException( log, ex, new object[] {ReflectionHelper.PrintNameVal(()=>inviteID, false)});
            }
            return result;
        }
    }
}
