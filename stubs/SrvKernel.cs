// Stand-in for the maker's server kernel library (RALRIRO.SrvKernel), written from its callers
// in this project: only the members that they call.
namespace RALRIRO.SrvKernel.SrvCommand
{
    /// <summary>
    /// Настройки телетрека.
    /// </summary>
    public struct MobitelCfg
    {
        public string DevIdShort;
        public int MobitelID;
        public byte Is64;
        public long LastPacketID;
    }

    /// <summary>
    /// Команда сервера.
    /// </summary>
    public interface ISrvCommand
    {
        void Execute();
    }
}

namespace RALRIRO.SrvKernel.SrvCommand.Sending
{
    /// <summary>
    /// Результат выполнения команды.
    /// </summary>
    public enum ExecutionStatus
    {
        OK,
        NoError,
        Error,
        Objectless
    }
}

namespace RALRIRO.SrvKernel.SrvDataBase
{
    /// <summary>
    /// Тип базы данных: значения DriverDb.TypeDataBaseUsing.
    /// </summary>
    public enum TypeDataBase
    {
        MySQL = 0,
        MSSQL = 1
    }
}

namespace RALRIRO.SrvKernel.Logging
{
    using System;

    /// <summary>
    /// Журнал: каждая строка выводится на консоль со временем.
    /// </summary>
    public static class Logger
    {
        public static void Write(string text)
        {
            Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} {1}", DateTime.Now, text);
        }

        public static void Write(string text, string details)
        {
            Write(text + details);
        }

        public static void WriteDebug(string text)
        {
            Write("[Debug] " + text);
        }
    }
}

namespace RALRIRO.SrvKernel.ErrorHandling
{
    using System;
    using RALRIRO.SrvKernel.Logging;

    /// <summary>
    /// Уровень ошибки.
    /// </summary>
    public enum ErrorLevel
    {
        Error,
        Warning
    }

    /// <summary>
    /// Обработчик ошибок: сообщение исключения пишется в журнал с уровнем ошибки.
    /// </summary>
    public static class ErrorHandler
    {
        public static void Handle(Exception ex, ErrorLevel level = ErrorLevel.Error)
        {
            Logger.Write(string.Format("[{0}] {1}", level, ex.Message));
        }
    }
}

namespace RALRIRO.SrvKernel.Util
{
    /// <summary>
    /// Проверка доступности ресурсов.
    /// </summary>
    public interface IMethodsInspect
    {
        bool TryToConnect();
    }
}

namespace RALRIRO.SrvKernel.SrvSystem.Messages
{
    /// <summary>
    /// Тип сообщения диспетчеру.
    /// </summary>
    public enum MessageType
    {
        CtrlStateAllDone
    }

    /// <summary>
    /// Сообщение диспетчеру.
    /// </summary>
    public class MessageSpec
    {
        public MessageType msgType;
        public object Sender;
        public object Params;
    }

    /// <summary>
    /// Диспетчер сообщений.
    /// </summary>
    public interface IMsgDispatcher
    {
        void Post(MessageSpec message);
    }
}
