/*
 * Keeps one snapshot of SIM identifiers with a date-time string for later checks. The
 * four-argument constructor and Update apply the same rule: when the IMSI is null or empty, the
 * phone number, IMSI and ICCID are all stored as empty, but the date-time is still kept. Clear
 * blanks all four values.
 */
namespace TDSimChk
{
    // Save SIM information for check
    class SimInfo
    {
        #region Properties
        public string m_strTelNo { get; protected set; }
        public string m_strImsi { get; protected set; }
        public string m_strIccid { get; protected set; }
        public string m_strDatetime { get; protected set; }
        #endregion

        #region Constructor
        public SimInfo()
        {
            Clear();
        }

        public SimInfo(string strTelNo, string strImsi, string strIccid, string strDatetime)
        {
            // The IMSI decides whether any identifier is kept; for example, phone "123" with IMSI
            // "" stores an empty phone number.
            if (string.IsNullOrEmpty(strImsi))
            {
                m_strTelNo = "";
                m_strImsi = "";
                m_strIccid = "";
            }
            else
            {
                m_strTelNo = strTelNo;
                m_strImsi = strImsi;
                m_strIccid = strIccid;
            }
            m_strDatetime = strDatetime;
        }
        #endregion

        #region Public Methods
        public void Clear()
        {
            m_strTelNo = "";
            m_strImsi = "";
            m_strIccid = "";
            // Unlike the empty-IMSI case, Clear blanks the date-time as well.
            m_strDatetime = "";
        }

        public void Update(string strTelNo, string strImsi, string strIccid, string strDatetime)
        {
            // Same rule as the four-argument constructor, so both paths store identical values for
            // the same input.
            if (string.IsNullOrEmpty(strImsi))
            {
                m_strTelNo = "";
                m_strImsi = "";
                m_strIccid = "";
            }
            else
            {
                m_strTelNo = strTelNo;
                m_strImsi = strImsi;
                m_strIccid = strIccid;
            }
            m_strDatetime = strDatetime;
        }
        #endregion
    }
}
