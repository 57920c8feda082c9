namespace ElviRex
{
    /// <summary>
    /// This class holds all possible AV product details.
    /// </summary>
    public class AVInformation
    {
        /// <summary>
        /// the marketing name of the product of the AV
        /// </summary>
        public string product_name;

        /// <summary>
        /// the edition name of the product of the AV
        /// </summary>
        public string edition_name;

        /// <summary>
        /// the product version of the product of the AV
        /// </summary>
        public string product_version;

        /// <summary>
        /// the virus update id contents
        /// </summary>
        public string virus_update_id;

        /// <summary>
        /// the virus update date contents
        /// </summary>
        public string virus_update_date;

        /// <summary>
        /// the service status 
        /// </summary>
        public string service_status;


        /// <summary>
        /// Determine if we have valid data. We consider all data valid if the virus_update_date is set.
        /// </summary>
        public bool IsThereData
        {
            get
            {
                bool  bIsData = true;
                // Both an empty string and null count as no data; any other value, even
                // whitespace, makes the object report valid data.
                if (this.virus_update_date == "" || null == this.virus_update_date)
                    bIsData = false;
                return bIsData;
            }
        }
    }
}
