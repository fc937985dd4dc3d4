namespace RALRIRO.TDataMngrLib
{
    using System;
    using System.Threading;

    /// <summary>
    /// Запуск TDataMngr.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Точка входа: строка соединения с БД в командной строке; работа до Enter или Ctrl+C.
        /// </summary>
        /// <param name="args">Строка соединения с БД.</param>
        /// <returns>0 - работа завершена, 1 - работа невозможна, 2 - нет строки соединения.</returns>
        private static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("Использование: TDataMngr \"<строка соединения с БД>\"");
                return 2;
            }

            TController controller = new TController();
            if (!controller.Start(args[0]))
            {
                return 1;
            }

            using (ManualResetEventSlim stopEvent = new ManualResetEventSlim())
            {
                Console.CancelKeyPress += (sender, e) =>
                {
                    e.Cancel = true;
                    stopEvent.Set();
                };

                Thread enterThread = new Thread(() =>
                {
                    Console.ReadLine();
                    stopEvent.Set();
                });
                enterThread.IsBackground = true;
                enterThread.Start();

                Console.WriteLine("Работа идет; Enter или Ctrl+C - остановка.");
                stopEvent.Wait();
            }

            controller.Stop();
            return 0;
        }
    }
}
