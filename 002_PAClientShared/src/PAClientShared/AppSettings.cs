/*
 * Holds descriptive settings (display name, description, publisher UID, creation time and the
 * MaxAgeToEditDeleteMsg limit) as a serializable object. The default constructor fills usable
 * starting values, and the copy constructor duplicates each property. GetBlank produces an
 * instance with every property null, including the nullable limit. SetupDefaults overwrites only
 * name, description and the age limit, leaving ID, publisher and date untouched. Describe renders
 * one line per property for logging.
 */
using System;
using System.Collections.Generic;

using MessagesPCL;

namespace PAClientShared
{
    [Serializable]
    public class AppSettings //no ISetOwner
    {
        public string ID { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public string PublisherUID { get; set; }  //Added PA 17.08
        public DateTime? DateCreatedUTC { get; set; }

        public int? MaxAgeToEditDeleteMsg { get; set; }

        //-----------------------Methods----------------------

        //------------------------------------------------
        public AppSettings()
        {
            DisplayName = PaConstants.Client.UNNAMED;
            Description = "";
            PublisherUID = "";
            DateCreatedUTC = null;

            MaxAgeToEditDeleteMsg = 60;
        }

        //------------------------------------------------
        public AppSettings(AppSettings app) //copy ctor
        {
            // Strings are copied by reference, which is enough because strings are immutable, so
            // the copy shares nothing mutable with app. A null app throws NullReferenceException
            // here.
            ID = app.ID;
            DisplayName = app.DisplayName;
            Description = app.Description;
            PublisherUID = app.PublisherUID;
            DateCreatedUTC = app.DateCreatedUTC;

            MaxAgeToEditDeleteMsg = app.MaxAgeToEditDeleteMsg;
        }

        public static AppSettings GetBlank()
        {
            // The object initializer runs after the default constructor, so every value that
            // constructor set, including the 60 age limit, is replaced with null.
            return new AppSettings() { ID = null, Description = null, DisplayName = null, PublisherUID = null, DateCreatedUTC = null,
                                       MaxAgeToEditDeleteMsg = null  };
        }

        //------------------------------------------------
        public void SetupDefaults()
        {
            DisplayName = "Unnamed Circle";
            Description = "Sharing message and files privately and securely without the cloud."; //a default message for a circle it an important time  to know what the person is using circles for
            MaxAgeToEditDeleteMsg = 60;
        }

        public override string ToString() { return string.Format("AppSettings =>{0}<=  ", DisplayName); }
        public List<string> Describe() 
        {
            List<string> ret = new List<string>();
            ret.Add("ID: " + ID);
            ret.Add("DisplayName: " + DisplayName);
            ret.Add("Description: " + Description);
            ret.Add("PublisherUID: " + PublisherUID);
            ret.Add("DateCreated: " + DateCreatedUTC.ToString());
            // The age limit line is left out when the value is null, as after GetBlank. A null
            // DateCreatedUTC still produces a line, with an empty value.
            if (MaxAgeToEditDeleteMsg.HasValue)
            { ret.Add("MaxAgeToEditDeleteMsg: " + MaxAgeToEditDeleteMsg.ToString()); }
            return ret;
        }
    }
}
