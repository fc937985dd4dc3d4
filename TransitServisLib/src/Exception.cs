/*
 * Holds the details of a message error for event handlers and defines the exception raised when a
 * packet cannot be disassembled. MessageErrorEventArgs is a plain data holder whose five values
 * are set through properties after construction, and MessageErrorEventHandler is the signature for
 * events that pass it. PacketDisassemblingException adds a fixed description before the message
 * only when it is built from a message alone.
 */
using System;
using System.Runtime.Serialization;

namespace TransitServisLib
{
    public delegate void MessageErrorEventHandler(object sender, MessageErrorEventArgs e);

    public class MessageErrorEventArgs : EventArgs
    {
        

        /// <summary>
        /// Leaves every value at its default, so callers must set each property; unset strings read
        /// as null and DTime as DateTime.MinValue.
        /// </summary>
        public MessageErrorEventArgs ()
        {
        }

                 #region Объявление переменных внутри класса

        string m_message;
        /// <summary>
        /// Defaults to 0, so an unset code cannot be told apart from an error code of zero.
        /// </summary>
        int errorCode;
        DateTime d_time;
        string m_ip;
        string m_login;

        #endregion
        #region Объявление внешних переменных

        public string Message 
        {
            get
            {
                return m_message;
            }
            set
            {
                m_message = value;
            }
        }

        public int ErrorCode
        {
            get
            {
                return errorCode;
            }
            set
            {
                errorCode = value;
            }
        }

        public DateTime DTime
        {
            get
            {
                return d_time;
            }
            set
            {
                d_time = value;
            }
        }

        public string IPaddress
        {
            get
            {
                return m_ip;
            }
            set
            {
                m_ip = value;
            }
        }

        public string Login
        {
            get
            {
                return m_login;
            }
            set
            {
                m_login = value;
            }
        }

        #endregion
   
    }

        /// <summary>
        /// The exception that is thrown when a disassembling error occurs. 
        /// </summary>
        public class PacketDisassemblingException : Exception
        {
            /// <summary>
            /// Initializes a new instance of the PacketDisassemblingException class with a message describing the error. 
            /// </summary>
            /// <param name="message">The description of the disassembling error.</param>
            public PacketDisassemblingException(string message) :
                base(String.Format("Ошибка деассемблирования пакета: {0}", message))
            {
            }

            /// <summary>
            /// Passes the message through unchanged, without the prefix the single-argument
            /// constructor adds.
            /// </summary>
            public PacketDisassemblingException(string message, Exception innerException) : base (message, innerException)
            {                
            }

            /// <summary>
            /// Being private, it stops outside code from creating the exception without a message.
            /// </summary>
            private PacketDisassemblingException()
            {
            }

            // This constructor is needed for serialization.
            protected PacketDisassemblingException(SerializationInfo info, StreamingContext context)
                : base(info, context) {}

        }

}
