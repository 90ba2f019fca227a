using System;
using System.Diagnostics;
using System.Linq.Expressions;
using System.Text.RegularExpressions;


namespace PAClientShared
{
	/// <summary>
	/// This class is also serialized to JSON and ships up to the cloud
	/// </summary>
	public class dtoInvite
	{
		private	static	readonly IPALog		log;

		/// <summary>
		/// The static constructor runs before any static member is used, so GetInviteIDFromLink
		/// always sees these strings set.
		/// </summary>
		static	dtoInvite()
		{
			FENDADOR_PROTOCOL = "fendador://";
			FENDADOR_PROTOCOL_INVITE_PREFIX = "inviteid=";

			log = Logging.GetClassLogger("");
		}


		/// <summary>
		/// Only used when doing 'revoke' for one or more SMS numbers
		/// </summary>
	    public	string	RevokedByMasterProfileID	= string.Empty;			// 2010/09/24
	    public	string	RevokedByUsername			= string.Empty;

        /// <summary>
        /// Default email address if user doesn't have one in Contact list (or not save in our cloud). No data is sent unencrypted to our cloud server
        /// </summary>
	    public	string	EmailAddress		= string.Empty;
	    public	string	InviteeName	        = string.Empty;				// API 14

        /// <summary>
        /// Used to confirm that the person who joins a Circle was in possesion of a properly addressed email account or SMS was in possession of their phone 
        /// (or getting their SMS messages)
        /// </summary>
	    public	string	AuthCode		    = string.Empty;
	    public	string	SMSNumber	        = string.Empty;
	    public	string	InviteID			= string.Empty;			// no longer {00-00-00 style	// 2010/09/23

	    public	string	Inviter				= string.Empty;			// who we are [inviting on behalf of] // "this user wants to invite you" is actually what was invited 
        public	string	InviterEmail		= string.Empty;			// used in error
        public	string	InviterPhone		= string.Empty;			// used in the error messages for help

        public	string	InviterID			= string.Empty;			// new concept of ContactID regarding inviters
        public	string	CircleName			= string.Empty;			// 2010/09/24
        public	string	CircleID			= string.Empty;			// 2010/09/24
	    public	string	CustomerID			= string.Empty;			// due to other services, we need to track this when the time comes

        public	DateTime DateCreatedUTC		= DateTime.MinValue;	// 2010/10/9  invited user was confused about the expiration date of the email invite
	    public	DateTime DateExpiresUTC		= DateTime.MaxValue;

	    public	string	 SignatureCheck		= string.Empty;

	    public	string	 MasterID			= string.Empty;
	    public	bool	 SendEmail			= true;				// mostly for PROD


		public	bool	Completed			=	false;
		public	int		FailedAttempts		=   0;
		public	int		SMS_SendCount		=   0;

	    public static string FENDADOR_PROTOCOL;

	    public static string FENDADOR_PROTOCOL_INVITE_PREFIX;

        public dtoInvite()
        {
        }


	    /// <summary>
        /// To support debugging conversion.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return string.Format("EmailAddress:{0} AuthCode:{1}  SMSNumber:{2} InviteID:{3}", this.EmailAddress, this.AuthCode, this.SMSNumber, this.InviteID);
        }


		/// <summary>
		/// Parse an invite link and return the invite ID
		/// 
		/// dtoInvite.FENDADOR_PROTOCOL                     = "fendador://";
		///	dtoInvite.FENDADOR_PROTOCOL_INVITE_PREFIX       = "inviteid=";
		///	
		///
        /// fendador://inviteid={75310E9B-6471-d2b4-89a1-ba5023122152}/
		/// </summary>
		/// <returns></returns>
		public	static string	GetInviteIDFromLink	(string	link)
		{
            string  ret = string.Empty;

            try
            {
                log.InfoFormat("{0} processing {1}", new StackFrame().GetMethod().Name, link);

                link  = link.TrimEnd(new char[] { '/' });

                // The prefix is used as a regex pattern. Its current characters have no special
                // meaning, so it matches literally; a metacharacter added to the constants would
                // change the match. Matching is case-sensitive.
                string[] splits = Regex.Split(link, string.Format("{0}{1}", FENDADOR_PROTOCOL, FENDADOR_PROTOCOL_INVITE_PREFIX));

                // One will be the protocol group and the other the action
                if (splits.Length == 2)
                {
                    ret = splits[1];
                }
            }
            catch (Exception ex)
            {
	            // A null link makes TrimEnd throw, which is caught here and returns an empty
	            // string.
	            EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => link));
            }

            return ret;
		}
	}
}
