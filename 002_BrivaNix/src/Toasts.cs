using System.Windows.Forms;
using System.Timers;

namespace BrivaNix
{
    /// <summary>
    /// Тип воспроизведения звука.
    /// </summary>
    internal enum HudAudioPlaybackBehavior
    {
        /// <summary>
        /// Завершает текущий звук, затем воспроизводит новый.
        /// </summary>
        Finish,

        /// <summary>
        /// Перезапускает текущий звук в начале файла.
        /// </summary>
        Restart,

        /// <summary>
        /// Накладывает новый звук поверх текущего воспроизведения.
        /// </summary>
        Overlap
    }

    /// <summary>
    /// Тип источника библиотеки оформлений.
    /// </summary>
    internal enum LuxuryThemeLibraryKind
    {
        /// <summary>
        /// Локальная библиотека оформлений пользователя.
        /// </summary>
        Local,

        /// <summary>
        /// Бесплатная библиотека оформлений.
        /// </summary>
        Free,

        /// <summary>
        /// Библиотека Publisher/Creator.
        /// </summary>
        Creator
    }
}
