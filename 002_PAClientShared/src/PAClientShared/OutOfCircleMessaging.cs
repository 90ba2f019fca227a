using MessagesPCL;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PAClientShared
{
    /// <summary>
    /// Keeps the decrypted out-of-circle messages fetched in this session and tracks the highest
    /// RecNo seen in the settings.
    /// </summary>
    public class OutOfCircleMessaging
    {
        /// <summary>
        /// Creates the shared logger on first use.
        /// </summary>
        static IPALog log
        {
            get
            {
                if(m_log == null)
                {
                    m_log = Logging.GetClassLogger("");
                }
                return m_log;
            }
        }

        static IPALog m_log;

        public EventHandler OnNewNonCircleMessage;

        public List<OutOfCircleMessage> NonCircleMessages { get; private set; }


        public OutOfCircleMessaging()
        {
            NonCircleMessages = new List<OutOfCircleMessage>();
        }

        internal void CheckForPrivateMessages()
        {
            try
            {
                //fail silent!
                if (ClientShared.Instance.m_webService == null)
                {
                    return;
                }
                
                //this is an easy n00b hack, and do not bloat the web service with keeping track of
                //anything extra in there
                //the messages are indexed by their RECNO, and we only care about the new stuff after the
                //RECNO which we saw last
                int greaterThan = -1;
                // On the first call of a session the list is empty, so -1 fetches the whole
                // history; later calls fetch only RecNos above the stored last ID.
                if (NonCircleMessages.Count > 0 )
                {
                    greaterThan = FendaDorConfig.Settings.LastNonMessageID;
                }

                if(FendaDorConfig.Settings.PublicKeySaved == false)
                {
                    //whenever you query nessages, ie you're strting up, at least make sure you have stored your
                    //public key with the server
                    ClientShared.Instance.m_webService.StorePublicKey(FendaDorConfig.DeviceProfileID, FendaDorConfig.PublicKey);
                    // The flag is set only when StorePublicKey returns without throwing; an
                    // exception jumps to the catch, so the key is sent again on the next call.
                    FendaDorConfig.Settings.PublicKeySaved = true;
                    FendaDorConfig.Settings.Save();
                }

                dtoResult result = JsonConvert.DeserializeObject<dtoResult>(ClientShared.Instance.m_webService.GetEncryptedMessages(FendaDorConfig.DeviceProfileID, greaterThan));
                // When Result is false, nothing changes: no messages, no saved ID.
                if (result.Result == true)
                {
                    var emList = ((JArray)result.ObjectData1).ToObject<List<EncryptedMessage>>();

                    foreach(var em in emList)
                    {
                        var oocm = DecryptOOCM(em);

                        if(oocm != null)
                        {
                            NonCircleMessages.Add(oocm);
                            // Tracks the highest RecNo of the batch. Messages that fail to decrypt
                            // are skipped and do not move it.
                            if(oocm.RecNo > greaterThan)
                            {
                                greaterThan = oocm.RecNo;

                            }



                            //also do something useful with the non circle message immediately after appending
                            //it to the list, 
                            ProcessOutOfCircleMessage(oocm);

                            //if the last thing the user saw was earlier then the new message
                            //fire an event, the code gets this far only after the soul decrypted 
                            //message is somehow available in the right form

                            //the event WILL be raised even on the first log in, if you have 
                            //missed messages
                            if (OnNewNonCircleMessage != null && oocm.RecNo > FendaDorConfig.Settings.LastNonMessageID)
                            {
                                // Every message in a batch is compared with the last ID as it was
                                // before this call, because that ID is saved only after the loop,
                                // so each unseen message raises the event once.
                                var ea = new NewNoneCircleMessage()
                                {
                                    OOCMessage = oocm ,
                                };
                                OnNewNonCircleMessage(this, ea);
                            }

                        }


                    }

                    //remember we are done with the last one we saw
                    if (FendaDorConfig.Settings.LastNonMessageID < greaterThan)
                    {
                        FendaDorConfig.Settings.LastNonMessageID = greaterThan;
                        FendaDorConfig.Settings.Save();
                    }
                    
                }

            }
            catch(Exception ex)
            {
                // Any failure ends this check quietly. Messages added before the failure stay in
                // the list, but the last ID is not saved.
                EH.StdLogException(log, ex);
            }
        }

        OutOfCircleMessage DecryptOOCM(EncryptedMessage em)
        {
            //decrypted message is a json of something
            var jsonStr = EncryptionCore.DecryptGenAES(FendaDorConfig.PrivateKey, em.MsgBody);
            // Empty decrypted text yields null and the caller drops the message.
            if (jsonStr.IsNullEmpty())
            {
                return null;
            }

            //note that this is a polymorphic deserialization solution for the
            //most abstract class, which is OutOfCircleMessage
            //which knows what is the .MessageType 
            //this is good, the MessageType propert will differnt as per the semantic
            OutOfCircleMessage oocmPart = null;
            
            try
            {
                oocmPart = JsonConvert.DeserializeObject<OutOfCircleMessage>(jsonStr);
            }
            catch(Exception)
            {
                //Suppose that the message consists only of bare text, then deserializing
                //a weird json not only doesn't work, but throws an exeption
                //catch the exception and figure out this context. Eg text message will throw
                //this exception here.. tricky eh?
            }
            
            // A body that is not a JSON object becomes a text message whose RecNo and time come
            // from the envelope.
            if(oocmPart == null)
            {
                //if the message is just text, decryption won't work because the text is NOT json
                //but json serialization from server side DID surround the content with quote marks
                //which throws it to the catch statement right above
                var audacity = new StringMessage();
                audacity.MessageType = (int)OutOfCircleMessageType.StringMessage;
                audacity.MsgTime = em.MsgDate;
                audacity.RecNo = em.MsgID;
                audacity.Msg = jsonStr;
                var ret = (OutOfCircleMessage)audacity;
                return ret;

            }

            //JSON took place!!, hurray!!
            //now cast to the appropriate type and cascade with the properties
            //coming... out of the decipthering
            try
            {
                // An unlisted MessageType keeps the base object from the first parse, which is
                // still returned with its RecNo and time.
                switch ((OutOfCircleMessageType)oocmPart.MessageType)
                {
                    case OutOfCircleMessageType.CustomerCodeRequest:
                        oocmPart = JsonConvert.DeserializeObject<CustomerCodeRequest>(jsonStr);
                    break;
                    case OutOfCircleMessageType.StringMessage:
                        oocmPart = JsonConvert.DeserializeObject<StringMessage>(jsonStr);
                    break;
                    case OutOfCircleMessageType.CustomerCodeDelivery:
                        oocmPart = JsonConvert.DeserializeObject<CustomerCodeDelivery>(jsonStr);
                    break;
                }

                // RecNo and MsgTime always come from the envelope and override any values inside
                // the decrypted JSON.
                oocmPart.RecNo = em.MsgID;
                oocmPart.MsgTime = em.MsgDate;

                return oocmPart;
            }
            catch(Exception ex)
            {
                // A failing typed parse is logged and null is returned, so the caller skips the
                // message.
                EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => em, false));
            }

            return null;
        }


        void ProcessOutOfCircleMessage(OutOfCircleMessage oocm)
        {
            //only customer codes have immediate consequences for storing
            //generic messages are to be offered up to the user
            if(oocm.MessageType == (int)OutOfCircleMessageType.CustomerCodeDelivery)
            {
                // This cast holds only because DecryptOOCM parses CustomerCodeResponse bodies as
                // CustomerCodeDelivery.
                var ccd = (CustomerCodeDelivery)oocm;

                //search to see the customer code isn't already stored
                //if it is, we are done
                bool hasCode = false;

                if (FendaDorConfig.Settings.CodesAndTokens != null)
                {
                    foreach(var pairOfStrings in FendaDorConfig.Settings.CodesAndTokens)
                    {
                        // A code that matches after case and trimming counts as already stored, so
                        // its token is kept from the first delivery.
                        if (pairOfStrings.String1.EqualsInsensitiveTrim(ccd.CustomerCode))
                        {
                            hasCode = true;
                            break;
                        }
                    }
                }

                //store it in the LIFO order, most recently gotten in front of the list
                if(hasCode == false)
                {
                    if(FendaDorConfig.Settings.CodesAndTokens == null)
                    {
                        FendaDorConfig.Settings.CodesAndTokens = new List<TwoStrings>();
                    }

                    // The new pair is appended at the end of the list and saved at once.
                    FendaDorConfig.Settings.CodesAndTokens.Add(new TwoStrings()
                    {
                        String1 = ccd.CustomerCode,
                        String2 = ccd.CustomerToken
                    });
                    FendaDorConfig.Settings.Save();
                }
            }
        }
    }
}
