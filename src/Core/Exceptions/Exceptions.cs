/*
 * Defines the migrator's exception types: one base type derived from Exception and four subclasses
 * for account, connection, server and time-out errors. Callers can catch all of them through
 * MailMigratorException or one kind through its subclass. Each type only passes its message and
 * optional inner exception to the base constructor.
 */
using System;
using MailMigrator.Core.Entities;

namespace MailMigrator.Core.Exceptions
{
    /// <summary>
    /// Catching this type also catches each subclass below it.
    /// </summary>
    public class MailMigratorException : Exception
    {
        public MailMigratorException(string Message) : base(Message) { }
        public MailMigratorException(String message, Exception innerException) : base(message, innerException) { }
    }

    public class MailMigratorAccountException : MailMigratorException
    {
        public MailMigratorAccountException(string Message) : base(Message) { }
        public MailMigratorAccountException(String message, Exception innerException) : base(message, innerException) { }
    }

    public class MailMigratorConnectException : MailMigratorException
    {
        public MailMigratorConnectException(string Message) : base(Message) { }
        public MailMigratorConnectException(String message, Exception innerException) : base(message, innerException) { }
    }
    
    public class MailMigratorServerException : MailMigratorException
    {
        public MailMigratorServerException(string Message) : base(Message) { }
        public MailMigratorServerException(String message, Exception innerException) : base(message, innerException) { }
    }

    public class MailMigratorTimeOutException : MailMigratorException
    {
        public MailMigratorTimeOutException(string Message) : base(Message) { }
        public MailMigratorTimeOutException(String message, Exception innerException) : base(message, innerException) { }
    }
}
