/*
 * Holds one search hit as plain data-contract members: name, full path, a float score,
 * last-modified text, size as a string, a user id and an Initialized flag. Nothing is computed or
 * validated.
 */
using System;
using System.Runtime.Serialization;

namespace user
{
    [DataContractAttribute(Namespace = "")]
    public class GladSearchResultNode
    {

        private String m_Name;
        /// <summary>
        /// None of these members has an Order, so the serializer writes them alphabetically:
        /// FullPath, Initialized, LastModified, Name, Score, Size, UserId.
        /// </summary>
        [DataMember]
        public String Name
        {
            set
            {
                m_Name = value;
            }

            get
            {
                return m_Name;
            }
        }

        private String m_FullPath;

        [DataMember]
        public String FullPath
        {
            set
            {
                m_FullPath = value;
            }

            get
            {
                return m_FullPath;
            }
        }

        private float m_Score;

        [DataMember]
        public float Score
        {
            set
            {
                m_Score = value;
            }

            get
            {
                return m_Score;
            }
        }

        private String m_LastModified;

        [DataMember]
        public String LastModified
        {
            set
            {
                m_LastModified = value;
            }

            get
            {
                return m_LastModified;
            }
        }

        /// <summary>
        /// Size is text here, not a number, so it must be parsed before it can be compared or
        /// summed.
        /// </summary>
        private String m_Size;

        [DataMember]
        public String Size
        {
            set
            {
                m_Size = value;
            }

            get
            {
                return m_Size;
            }
        }

		private String m_UserId;

		[DataMember]
		public String UserId
		{
			set
			{
				m_UserId = value;
			}

			get
			{
				return m_UserId;
			}
		}

		/// <summary>
		/// Defaults to true for objects built in code, but a DataContractSerializer does not run
		/// the initializer, so input that lacks Initialized yields false.
		/// </summary>
		private bool m_Initialized = true;

		[DataMember]
		public bool Initialized
		{
			set
			{
				m_Initialized = value;
			}

			get
			{
				return m_Initialized;
			}
		}

    }
}
