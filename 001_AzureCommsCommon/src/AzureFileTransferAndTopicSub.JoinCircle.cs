namespace AzureCommsCommon
{
    public partial class AzureFileTransferAndTopicSub
    {
        /// <summary>
        /// Joins this device to the circle and takes the CircleSAS the service answers with; m_csas stays as it
        /// was when the answer has none.
        /// </summary>
        private void SetCSASFromJoinCircle()
        {
            CircleSAS csas = CircleCreate.JoinCircle(m_cs, m_circleID, m_userID, m_customerID);
            if (csas != null)
                m_csas = csas;
        }
    }
}
