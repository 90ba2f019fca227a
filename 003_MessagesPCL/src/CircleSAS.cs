/*
 * Holds a circle's storage, topic and table access strings together with an expiry time. ToString
 * prints every field except Expiry, including the topic key value.
 */
using System;

namespace MessagesPCL
{
	public class CircleSAS
	{
		public string CircleName { get; set; }
		public string StorageSAS { get; set; }
		public string TopicKeyName { get; set; }
		public string TopicKeyValue { get; set; }
		public string TableSAS { get; set; }
		public DateTime Expiry { get; set; }

		public override string ToString()
		{
			return String.Format("CircleName:{0} StorageSAS:{1}, TopicKeyName:{2}, TopicKeyValue:{3}, TableSAS:{4}",
						CircleName, StorageSAS, TopicKeyName, TopicKeyValue, TableSAS);
		}
	}

}
