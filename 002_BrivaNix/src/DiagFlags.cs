namespace BrivaNix
{
    /// <summary>
    /// Глобальные диагностические флаги, переключаемые пользователем.
    /// </summary>
    internal static class DiagFlags
    {
        /// <summary>
        /// Диагностика сырого вывода аналогово-чувствительных кнопок. По умолчанию выключена.
        /// </summary>
        public static volatile bool AnalogDiagnostics = false;

        /// <summary>
        /// Подробный диагностический лог. По умолчанию выключен.
        /// </summary>
        public static volatile bool FullDebugLogging = false;
    }
}
