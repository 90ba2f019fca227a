using System;
using System.IO;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Diagnostics;

using MessagesPCL;




namespace PAClientShared
{
	/// <summary>
	/// Reads and appends per-conversation message logs. Temp files from GetBiodegradeTempFile
	/// survive until Dispose, and m_pvmFilePath is overwritten by every load or append.
	/// </summary>
	public class RobustFileReaderWriter : IDisposable
    {
        static IPALog		m_log               = null;  // For stdLog
        private	bool m_disposed;


        static IPALog log {get{ if (m_log == null) { m_log = Logging.GetClassLogger(""); } return m_log; }}


		string				m_pvmFilePath	= string.Empty;

        /// <summary>
        /// List of temp files to cleanup on object Disposition
        /// </summary>
		List<string>		m_tempFileFullPath	= new List<string> (); 


        /// <summary>
        /// CTOR
        /// </summary>
        public RobustFileReaderWriter ()
        {
        }


        /// Destructor; only called if you don't Dispose() for some reason
		~RobustFileReaderWriter()
		{
			Dispose(false);
		}
		/// Implement IDisposable and our own destructor

		/// <summary>
		/// Call when you are finished with this object.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
		}

		private void Dispose(bool disposing)
		{
			try
			{
				if (!m_disposed)
				{
					if (disposing)
					{
						GC.SuppressFinalize(this); // keep this order

                        // Temp files are deleted only on explicit Dispose. The finalizer path does
                        // not delete them.
                        DeleteTempFiles();
					}

					m_disposed = true;
				}
			}
			catch (Exception ex)
			{
				EH.StdLog("Disposing RobustFileReaderWriter", log, 70000, ex, true, null);
			}
		}

    
        /// <summary>
        /// Derives the topic and device profile from the given path, and the overload then rebuilds
        /// the path from those two values. Logs "Bad inputs" and returns an empty list when the
        /// path is empty, the file is missing, or no device id is found.
        /// </summary>
        internal List<SavedMessage> LoadMessagesFromFile(FendaDorHost host, string pvmFullPath)
        {
            List<SavedMessage> msgList = new List<SavedMessage> ();

			bool     	found = false;
			bool		fileExists = false;
			string 		topicId = string.Empty;
			string 		deviceID = string.Empty;


			{
				try 
				{
					if (pvmFullPath.NotNullEmpty())
					{
						fileExists = File.Exists (pvmFullPath);

						if (fileExists)
						{
							// Set up PID and CircleID
							topicId  = PaConverters.GetTopicIDFromFullPathUsingTopicsSubfolderName (pvmFullPath);
							deviceID = PaConverters.GetDeviceProfileIdFromPvmPath (pvmFullPath);


							if (deviceID.NotNullEmpty())
							{
								found = true;
                            
								msgList = LoadMessagesFromFile (host, topicId, deviceID);
							}
						}
					}


					//
					// Error condition
					if (!found)
					{
						EH.StdLog ("Bad inputs", log, 70000, null, false, null,
								ReflectionHelper.PrintNameVal(() => topicId),
								ReflectionHelper.PrintNameVal(() => deviceID),
								ReflectionHelper.PrintNameVal(() => fileExists),
								ReflectionHelper.PrintNameVal(() =>host),
								ReflectionHelper.PrintNameVal(() => pvmFullPath)
								);
					}
				}
				catch (Exception ex)
				{
					EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => fileExists),
							ReflectionHelper.PrintNameVal(() => host),
							ReflectionHelper.PrintNameVal(() => pvmFullPath)
					);
				}
			}

            return msgList;
        }



		/// <summary>
		/// This method will decrypt the file and return a list of all the messages, deserialized from that file
		/// </summary>
		internal List<SavedMessage> LoadMessagesFromFile(FendaDorHost host, string topicId, string deviceProfileID)
		{
			// Collect messages for return
			List<SavedMessage> messages = new List<SavedMessage>();

			try
			{
				// Determine the definitive path for the LOG file
				this.m_pvmFilePath = PaConverters.GetMessageFilePathForUserTopic (host, deviceProfileID, topicId);

				// With no FileRecord the method returns an empty list without logging.
				FileRecord					fR = host.FileMapManager.GetFileRecForChannelAndFile (topicId, Path.GetFileName (m_pvmFilePath));

				if (fR != null)
				{
					if (fR.Encrypted)
					{
						if (File.Exists (m_pvmFilePath))
						{
							// The decrypted copy is deleted when this block ends. The deserialized
							// messages are already held in memory by then.
							using (CircleTempfile tmpFile = new CircleTempfile (host))
							{
								if (FendaDorEncryption.DecryptAESFileToFileEasyOnMemory (host, topicId, m_pvmFilePath, tmpFile.FilePath) == true)
								{
									if (File.Exists (tmpFile.FilePath) == true)
									{
										// We will retry this operation several times
										int tries = 0;

										// DeserializeMsgFile returns false only for retryable
										// errors. The loop allows up to 4 attempts with 100 ms
										// sleeps between them: tries goes 0→1→2→3 and breaks on
										// the fourth failure.
										while (!DeserializeMsgFile (tmpFile.FilePath, messages))
										{
											log.WarnFormat ("{0} failed to deserialize. Will sleep briefly and try again --> {1}", 
															new StackFrame().GetMethod().Name,
															m_pvmFilePath			);

											if (tries++ >= 3)
											{
												break;
											}
											else
											{
												messages.Clear ();
												ClientShared.SleepSafe (100);
											}
										}
									}
									else
									{
										EH.StdLog ("Decrypt succeeded but file does not exist", log, 70000, null, true, null,
											ReflectionHelper.PrintNameVal(() => topicId),
											ReflectionHelper.PrintNameVal(() => deviceProfileID),
											ReflectionHelper.PrintNameVal(() => tmpFile.FilePath)
										);
									}
								}
							}
						}
					}
					else
					{
						// Just use the original file
						DeserializeMsgFile (this.m_pvmFilePath, messages);
					}
				}
			}
			catch (Exception ex)
			{
				EH.StdLogException (log, ex,
					ReflectionHelper.PrintNameVal (() => m_pvmFilePath),
					ReflectionHelper.PrintNameVal (() => topicId));
			}

			return messages;
		}

        /// <summary>
        /// Returns true for a missing file (adds nothing) and for a truncated stream. Returns false
        /// only for other exceptions, which callers treat as retryable. Records are read as 4-byte
        /// fixed length prefixes followed by message bytes, as written by AppendSavedMessage.
        /// </summary>
        public bool DeserializeMsgFile(string msgFile, List<SavedMessage> msgList)
        {
            bool ret = false;

                // Some tasks (pulling all choices for profile) don't have any actual LOG file when first loaded

                if (File.Exists (msgFile) == false)
                {
                    ret = true;
	            }
				else
				{
					// do a new FileStream inside here so that we can leave it closed while still using the returned objects
					// Otherwise, you have to manually close your FileStream after you use it, so use using { }

					try 
					{
						using (FileStream fs = File.OpenRead (msgFile))
						{
							// DeserializeItems is lazy, so AddRange must enumerate inside the
							// using before the stream closes. Field number 0 is passed because
							// Fixed32 prefixes carry no field header.
							msgList.AddRange(
								ProtoBuf.Serializer.DeserializeItems <SavedMessage> (fs, ProtoBuf.PrefixStyle.Fixed32, 0)
							);
						}

						ret = true;
					}
					catch (EndOfStreamException ex)
					{
						// Some files will fail this way. Resume processing for other files
                        EH.LogOnce(log, 5, false, 60000, "File could not be deserialized, corrupted? {0} {1}", msgFile, ex.Message); 

						// Do not care if this fails; it can happen when the file is legitimately corrupted
					    ret = true;
					}
					catch (Exception ex)
					{
						EH.StdLog ("Loading messages, can happen if file is locked. We will retry after a short delay.", log, 60000, ex, false, null,
							ReflectionHelper.PrintNameVal(() => msgFile)
						);
				    }
				}

            return ret;
        }



		/// <summary>
		/// Serializes an empty message to a throwaway stream so protobuf-net builds its model for
		/// SavedMessage now, not on the first real load or append.
		/// </summary>
		public static void PrimeProtobufSerializer ()
		{
			using (MethodLoggerX.Log(""))
			{
				try
				{
					using (Stream ms = new MemoryStream ())
					{
						SavedMessage sm = new SavedMessage ();

						ProtoBuf.Serializer.Serialize<SavedMessage>(ms, sm);
                    }
                }
                catch (Exception ex)
                {
	                EH.StdLogException(log, ex);
                }
            }
        }



        /// <summary>
        /// Appends Savedmessage to local Log directory for the channel user just sent to
        /// if hist option = (Session), we need to write the file on exit/close.
        /// Old messages are already in memory on disk and must be deleted
        /// </summary>
        internal bool AppendSavedMessage(FendaDorHost host, string channelID, SavedMessage sm)
        {
            // Steps: copy or decrypt the whole log into a temp file, append one record, encrypt
            // the result, then copy it over the log. The encrypt step runs whether or not the
            // existing file was encrypted.
            bool    		ret      = false;

			{
				try 
				{
					// For the specified channel, determine the path to the pvm msg file that we want to append to
					this.m_pvmFilePath = PaConverters.GetMessageFilePathForUserTopic (host, FendaDorConfig.DeviceProfileID, channelID);
                		
					FileRecord				fR = host.FileMapManager.GetFileRecForChannelAndFile (channelID, Path.GetFileName (m_pvmFilePath));

					byte[]		bytes			= null;

					// This temp file is registered for deletion on Dispose, not at the end of this
					// method.
					string		currentTempFile = GetBiodegradeTempFile (host);


					// This may be the first message from this person in this Circle
					// If there is already an existing Log (message) file, and it is encrypted (user preference setting)
					// we will need to decrypt it first, before appending to it, and encrypt again

					if (fR != null && File.Exists (m_pvmFilePath))
					{
						// Decrypt message file in a usual way
						bool okay = false;
						if (fR.Encrypted)
						{
							okay = FendaDorEncryption.DecryptAESFileToFileEasyOnMemory (host, channelID, m_pvmFilePath, currentTempFile);

							// Finished with this file; don't need to track it unless we were able to decrypt it
							host.FileMapManager.RememberUnreadableFile (m_pvmFilePath, okay);
						}
						else
						{
							bytes = File.ReadAllBytes(m_pvmFilePath);
							File.WriteAllBytes(currentTempFile, bytes);
							okay = true;
						}

						if (okay == false)
						{
							log.ErrorFormat("{0} failed to decrypt bytes for channel file, DATA LOSS: {1}", new StackFrame().GetMethod().Name, m_pvmFilePath);

							// Possibly in use
							Paths.SafeDelete(currentTempFile);
							return ret;
						}
					}


                    // Open this biodegradable temp file and append the message to it
                    using (FileStream fs = File.Open (currentTempFile, FileMode.Append))
                    {
						// Must stay Fixed32, matching the prefix style DeserializeMsgFile reads.
						ProtoBuf.Serializer.SerializeWithLengthPrefix (fs, sm, ProtoBuf.PrefixStyle.Fixed32);

                        fs.Flush ();
                    }

					using (CircleTempfile tmpFile = new CircleTempfile(host))
					{
						if (FendaDorEncryption.EncryptAESFileToFileEasyOnMemory (host, channelID, currentTempFile, tmpFile.FilePath) == true)
						{
							// The mutex, keyed by the log path, is held only for the final copy
							// over the real file.
							using (PaMutex mutex = new PaMutex (m_pvmFilePath, PaConstants.Threading.MUTEX_MEDIUM_WAIT, true))
							{
								if (mutex.OwnsMutex)
								{
									// Overwrite is true, so the re-encrypted file replaces the
									// previous log entirely.
									if (Paths.SafeCopy (tmpFile.FilePath, m_pvmFilePath, true) == true)
									{
										// See if this is the first time we have ever received a message from this topicID
										host.FileMapManager.RecordPrivateFile (channelID, m_pvmFilePath, false, false, false, false, true);

										ret = true;
									}
									else
									{
										EH.StdLog("File copy failed, cannot append saved message", log, 70000, null, true, null,
											ReflectionHelper.PrintNameVal(() => m_pvmFilePath)
						);
									}
								}
								else
								{
									EH.StdLog("Lock grab failed, cannot append saved message", log, 70000, null, true, null,
										ReflectionHelper.PrintNameVal(() => m_pvmFilePath)
										);
								}
							}
						}
						else
						{
							EH.StdLog("Encryption failed, cannot append saved message", log, 70000, null, true, null,
								ReflectionHelper.PrintNameVal(() => m_pvmFilePath)
								);
						}
					}
				}
				catch (Exception ex)
				{
					EH.StdLogException(log, ex,
								ReflectionHelper.PrintNameVal(() => m_pvmFilePath),
								ReflectionHelper.PrintNameVal(() => channelID)
								);
				}
			}

            return ret;
        }

        /// <summary>
        /// Deleted temp files we created.
        /// 
        /// Note that temp file names should only ever be added to the List within 
        /// GetBiodegradeTempFile
        /// </summary>
		void DeleteTempFiles()
		{
			// Dispose runs this only once because of m_disposed, so the list is never cleared.
			foreach (string fullPath in m_tempFileFullPath)
			{
				log.DebugFormat("{0} cleaning up temp file {1}", new StackFrame().GetMethod().Name, fullPath);

				Paths.SafeDelete (fullPath);
			}
		}
		
		public override string ToString()
		{
			return string.Empty;
		}

        /// <summary>
        /// Biodegradable temp file for each user decrypted read/modify encrypt cycle.
        /// Essential that we always clean these up.
        /// </summary>
        string GetBiodegradeTempFile(FendaDorHost host)
        {
            // Each call adds a new name, so repeated appends on one instance accumulate temp files
            // until Dispose.
            string tempFile = host.GetCircleInternalTempFileName();

            // Temp file should be added to the disposable list
            this.m_tempFileFullPath.Add(tempFile);

            return tempFile;
        }

        internal string GetPvmFilePath()
        {
            // Path from the most recent load or append, or an empty string before either has run.
            return this.m_pvmFilePath;
        }
	}
}
