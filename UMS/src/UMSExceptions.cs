/*
 * Defines UMSException, the program's exception type keyed by a UMSExceptionCode, and
 * UMSExceptionThrowable, a serializable plain object carrying the same code with message and inner
 * exception as strings. UMSException keeps its own message and inner exception in private fields
 * that its properties return, so each constructor sets them alongside the base class. For
 * serialization it writes the standard Exception fields plus a dictionary of its public
 * properties, and its serialization constructor reads the code, message and inner exception back.
 * Constructors given only a code get a built-in English message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.Serialization;

namespace UMS
{
    /// <summary>
    /// Carries the inner exception as text, not as an Exception object; message and inner text
    /// default to null.
    /// </summary>
    [Serializable]
    public class UMSExceptionThrowable
    {
        public UMSExceptionCode ExceptionCode { get; set; }

        public string Message { get; set; }
        public string InnerException { get; set; }


        public UMSExceptionThrowable(UMSExceptionCode exceptionCode, String message = null, string innerException = null)
        {
            this.ExceptionCode = exceptionCode;
            this.Message = message;
            this.InnerException = innerException;
        }


    }
    [Serializable]
    public class UMSException : Exception
    {
        public UMSExceptionCode ExceptionCode { get; set; }
        readonly private string err_msg;
        readonly private Exception innerException;

        
        /// <summary>
        /// Returns err_msg rather than the base message, so a constructor that leaves err_msg
        /// unset, such as the parameterless one, yields a null Message.
        /// </summary>
        public override string Message
        {
            get { return err_msg; }
        }
        /// <summary>
        /// Declared without override, so it hides Exception.InnerException; code holding an
        /// Exception reference reads the base value instead.
        /// </summary>
        public Exception InnerException
        {
            get { return innerException; }
        }

        /// <summary>
        /// base(info, context) restores the standard fields that base.GetObjectData wrote. The code
        /// comes back from the dictionary's ExceptionCode entry, which Enum.Parse accepts whether
        /// it holds the member name or digits.
        /// </summary>
        public UMSException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            if (info != null)
            {
                Dictionary<string, object> dictionary = (Dictionary<string, object>)info.GetValue("dict", typeof(Dictionary<string, object>));
                // The dictionary fills itself only once the whole graph is read, so it is completed here.
                dictionary.OnDeserialization(null);

                ExceptionCode = (UMSExceptionCode) Enum.Parse(typeof(UMSExceptionCode), dictionary["ExceptionCode"].ToString());
                // The null-conditional keeps a null message null instead of turning it into text.
                err_msg = dictionary["Message"]?.ToString();
                innerException = (Exception)info.GetValue("InnerException", typeof(Exception));
            }
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Must run first so the base serialization constructor finds its standard entries.
            base.GetObjectData(info, context);

            //Put your properties into the Dictionary and add the Dictionary to the info object
            if (info != null)
            {
                Dictionary<string, object> dictionary = new Dictionary<string, object>();
                Type t = this.GetType();

                dictionary["ClassName"] = t.FullName;
                dictionary["Message"] = Message;
                dictionary["Data"] = Data;
                dictionary["InnerException"] = InnerException;
                dictionary["HResult"] = HResult;
                dictionary["Source"] = Source;
                dictionary["StackTraceString"] = StackTrace;

                // Adds every other public instance property, such as ExceptionCode, HelpLink and
                // StackTrace, under its own name. Keys already set above are kept, and TargetSite
                // is skipped by a case-insensitive name check.
                foreach (PropertyInfo property in t.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (property.Name.ToLower() == "TargetSite".ToLower())
                        continue;
                    if (dictionary.ContainsKey(property.Name) == false)
                        dictionary[property.Name] = property.GetValue(this);
                }

                info.AddValue("dict", dictionary);
            }
        }


        public UMSException() : base()
        {

        }
        public UMSException(string message) : base(message)
        {
            err_msg = message;
        }
        public UMSException(string message, Exception innerException) : base(message, innerException)
        {
            err_msg = message;
            this.innerException = innerException;
        }

        public UMSException(string Message, Exception innerException, UMSExceptionCode ExceptionCode) : base(Message, innerException)
        {
            this.ExceptionCode = ExceptionCode;
            err_msg = Message;
            this.innerException = innerException;
        }
        public UMSException(string Message, UMSExceptionCode ExceptionCode) : base(Message)
        {
            this.ExceptionCode = ExceptionCode;
            err_msg = Message;
        }

        /// <summary>
        /// The message is built twice from the same code, once for the base class and once for
        /// err_msg, so both always agree.
        /// </summary>
        public UMSException(UMSExceptionCode ExceptionCode) : base(GenerateExceptionMessage(ExceptionCode))
        {
            this.ExceptionCode = ExceptionCode;
            err_msg = GenerateExceptionMessage(ExceptionCode);

        }

        public UMSException(UMSExceptionCode ExceptionCode, Exception innerException) : base(GenerateExceptionMessage(ExceptionCode),innerException)
        {
            this.ExceptionCode = ExceptionCode;
            err_msg = GenerateExceptionMessage(ExceptionCode);
            this.innerException = innerException;


        }

        /// <summary>
        /// Codes without a case return their enum name via ToString, and an undefined numeric code
        /// returns its digits.
        /// </summary>
        private static string GenerateExceptionMessage(UMSExceptionCode ExceptionCode)
        {

            switch (ExceptionCode)
            {
                case UMSExceptionCode.UserNotFound:
                    return "User not found";
                case UMSExceptionCode.GroupNotFound:
                    return "Group not found";
                case UMSExceptionCode.NotFound:
                    return "Object not found";
                case UMSExceptionCode.SiteNotFound:
                    return "Site not found";
                case UMSExceptionCode.AccessDenied:
                    return "Access denied";
                case UMSExceptionCode.FolderNotFound:
                    return "Folder not found";
                case UMSExceptionCode.FileNotFound:
                    return "File not found";
                case UMSExceptionCode.ThresholdExceeded:
                    return "Threshold exceeded";
                case UMSExceptionCode.WrongOldPassword:
                    return "The old password is incorrect";
                case UMSExceptionCode.PermissionNotFound:
                    return "Permission not found";
                case UMSExceptionCode.NotUpdated:
                    return "Record was not updated";
                default:
                    return ExceptionCode.ToString();
            }
        }
    }
}
