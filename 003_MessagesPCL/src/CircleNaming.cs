/*
 * Builds lowercase names with the customer ID before the circle ID; for example customer "AB" and
 * circle "X1" give "cn-ab-x1".
 */
using System;

namespace MessagesPCL
{
    public class CircleNaming
    {
        public static string GenerateCircleName(string circleID, string customerID)
        {
            return String.Format("CN-{0}-{1}", customerID, circleID).ToLower();
        }

        public static string GenerateAuthQueueName(string circleID, string customerID)
        {
            return String.Format("AQN-auth-{0}-{1}", customerID, circleID).ToLower();
        }
    }
}
