using System;
using System.Runtime.Serialization;
using System.Security;
using System.Security.Permissions;
using System.ServiceModel;

namespace ElteLix.SecureRelease.Contracts
{
    /// <summary>
    /// <para>
    /// Represents a generic <em>SecureRelease</em> build exception.
    /// </para>
    /// </summary>
    [Serializable]
    [KnownType(typeof(ErrorCode))]
    public class SecureReleaseException : Exception
    {
        #region Constructors

        /// <summary>
        /// <para>
        /// Initializes a new instance of the <see cref="SecureReleaseException"/> class.
        /// </para>
        /// </summary>
        public SecureReleaseException()
            : this(ErrorCode.Unknown)
        {
        }

        /// <summary>
        /// <para>
        /// Initializes a new instance of the <see cref="SecureReleaseException"/> class.
        /// </para>
        /// </summary>
        /// <param name="errorCode">
        /// <para>the error code corresponding to the underlying error.</para>
        /// </param>
        public SecureReleaseException(ErrorCode errorCode)
            : this(errorCode, Resources.Strings.DefaultSecureReleaseExceptionMessage)
        {
        }

        /// <summary>
        /// <para>
        /// Initializes a new instance of the <see cref="SecureReleaseException"/> class.
        /// </para>
        /// </summary>
        /// <param name="message">
        /// <para>a message specific to the underlying error.</para>
        /// </param>
        public SecureReleaseException(string message)
            : this(ErrorCode.Unknown, message)
        {
        }

        /// <summary>
        /// <para>
        /// Initializes a new instance of the <see cref="SecureReleaseException"/> class.
        /// </para>
        /// </summary>
        /// <param name="errorCode">
        /// <para>the error code corresponding to the underlying error.</para>
        /// </param>
        /// <param name="message">
        /// <para>a message specific to the underlying error.</para>
        /// </param>
        public SecureReleaseException(ErrorCode errorCode, string message)
            : base(message)
        {
            // Every public constructor ends here, so ErrorCode is always set. The parameterless
            // one yields Unknown with the default resource message.
            this.ErrorCode = errorCode;
        }

        /// <summary>
        /// <para>
        /// Initializes a new instance of the <see cref="SecureReleaseException"/> class.
        /// Often, this constructor is called in conjunction with
        /// <see cref="FaultException{TDetail}"/> where this instance of exception serves as the
        /// <typeparamref name="TDetail"/> parameter.
        /// </para>
        /// </summary>
        /// <param name="info">
        /// <para>The serialization info.</para>
        /// </param>
        /// <param name="context">
        /// <para>The streaming context.</para>
        /// </param>
        protected SecureReleaseException(
            SerializationInfo info,
            StreamingContext context)
            : base(info, context)
        {
            if (null == info)
            {
                throw new ArgumentNullException("info");
            }

            // The key must match the name written in GetObjectData. A stream without it throws
            // SerializationException.
            this.ErrorCode = (ErrorCode)info.GetValue(
                            "ErrorCode",
                            typeof(ErrorCode));
        }

        #endregion Constructors

        #region Public methods

        /// <summary>
        /// Copy the properties of another SecureReleaseException instance, into this instance. 
        /// Because this class is used as part of the 
        /// <see cref="System.ServiceModel.Faults"/>, it is cumbersome with WCF to attempt
        /// to catch some subclasses, with an outer catch of another subclass somewhere 
        /// up the call stack. Therefore throwing System.ServiceModel.FaultExceptions of 
        /// different exception types from the client and service is not in practice workable with
        /// this design. For this reason, after the faultexception has been encountered on the client, 
        /// it should be use the <see cref="FaultException.CreateMessageFault()"/> method to get the 
        /// content of the message, and construct their own object.  One can then copyfrom of FaultException 
        /// serialized this will hold the real exception type of the fault. If an empty 
        /// copy of the type were passed to the CopyFrom, this has the disadvantage of the 
        /// properties of the exception needing to be manually set.
        /// </summary>
        /// <param name="exception">the exception to copy</param>
        public void CopyFrom(SecureReleaseException exception)
        {
            // Only ErrorCode is copied. Message and other base state stay as this instance was
            // built, since Exception.Message cannot be set afterwards.
            this.ErrorCode = exception.ErrorCode;
        }

        /// <summary>
        /// When overridden in a derived class, sets the <see cref="T:System.Runtime.Serialization.SerializationInfo"/> with information about the exception.
        /// </summary>
        /// <param name="info">The <see cref="T:System.Runtime.Serialization.SerializationInfo"/> that holds the serialized object data about the exception being thrown.</param>
        /// <param name="context">The <see cref="T:System.Runtime.Serialization.StreamingContext"/> that contains contextual information about the source or destination.</param>
        /// <exception cref="T:System.ArgumentNullException">The <paramref name="info"/> parameter is a null reference (Nothing in Visual Basic).</exception>
        /// <PermissionSet>
        /// <IPermission class="System.Security.Permissions.SecurityPermission, mscorlib, Version=2.0.3600.0, Culture=neutral, PublicKeyToken=b77a5c561934e089" version="1"/>
        /// </PermissionSet>
        [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
        public override void GetObjectData(
          SerializationInfo info,
          StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException("info");
            }

            // Written under the same key the serialization constructor reads, so renaming either
            // side breaks round-tripping.
            info.AddValue("ErrorCode", ErrorCode);
            base.GetObjectData(info, context);
        }

        /// <summary>
        /// Converts a strongly typed exception to a typed fault exception.
        /// </summary>
        /// <returns>Returns a <see cref="FaultException"/>.</returns>
        public FaultException ToFaultException()
        {
            // Fault contracts must be of type FaultException<TDetail>. However we 
            // can't know what type of TDetail the user wants, so we create
            // using reflection.

            Type genericFaultType = typeof(FaultException<>);
            // Uses the runtime type, so a subclass becomes FaultException<Subclass>. Generic types
            // are invariant, so a catch of FaultException<SecureReleaseException> will not match
            // it.
            Type faultType = genericFaultType.MakeGenericType(GetType());
            // Binds to the FaultException<T>(T detail, string reason) constructor, so this
            // exception's Message becomes the fault reason text.
            return (FaultException)Activator.CreateInstance(
                faultType, 
                this, 
                Message);
        }

        #endregion Public methods

        #region Public properties

        /// <summary>
        /// Represents the generic SecureRelease error code. Additional
        /// error information can be found within the exception message
        /// when <see cref="ErrorCode"/> equals <see cref="ErrorCode.GenericErrorDetail"/>.
        /// </summary>
        public ErrorCode ErrorCode { get; set; }

        #endregion Public properties

    }
}
