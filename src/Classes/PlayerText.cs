/*
 * Picks one of four supported language codes from a UI culture and returns player messages written
 * for that code. Lang collapses every culture to "pt", "es", "fr" or "en", and the message methods
 * switch on exactly those strings, so a value from Lang always lands on a written translation. Any
 * other code passed in, including "en" itself, falls to the English text through the discard arm.
 * UpdateDidNotApply splices the caller's current and latest version strings into the sentence as
 * given, with no formatting of its own.
 */
using System.Globalization;

namespace Drasavex.Classes
{
    // Player-facing messages of the launcher, in English, Portuguese, Spanish and French.
    public static class PlayerText
    {
        /// <summary>
        /// A null argument means the current thread's UI culture; passing a culture fixes the
        /// language regardless of that setting.
        /// </summary>
        public static string Lang(CultureInfo ui = null)
        {
            // TwoLetterISOLanguageName drops the region, so pt-BR and pt-PT both give "pt";
            // lowering the case keeps the exact string comparisons below reliable.
            var l = (ui ?? CultureInfo.CurrentUICulture).TwoLetterISOLanguageName.ToLowerInvariant();
            // Any other language, e.g. German "de", returns "en", which is the same text the
            // message switches use for unknown codes.
            return (l == "pt" || l == "es" || l == "fr") ? l : "en";
        }

        /// <summary>
        /// The same text in every language; it takes no language code.
        /// </summary>
        public static string Title => "Drasavex Launcher";

        // Shown when the launcher was started from a temp folder (for example straight out of the
        // .zip). Windows deletes that folder, so the game would be downloaded again on every launch.
        public static string RunFromArchive(string lang) => lang switch
        {
            "pt" => "O launcher foi aberto de dentro do arquivo .zip (ou de uma pasta temporária).\n\n" +
                "Assim ele se atualiza e baixa o jogo de novo toda vez que é aberto, e os arquivos são apagados pelo Windows.\n\n" +
                "Extraia o .zip para uma pasta primeiro (clique com o botão direito no .zip > \"Extrair Tudo...\", por exemplo em C:\\Games\\Drasavex) e abra o Drasavex.exe dessa pasta.",
            "es" => "El launcher se abrió desde dentro del archivo .zip (o desde una carpeta temporal).\n\n" +
                "Así se actualiza y vuelve a descargar el juego cada vez que se abre, y Windows borra esos archivos.\n\n" +
                "Extrae primero el .zip a una carpeta (clic derecho en el .zip > \"Extraer todo...\", por ejemplo en C:\\Games\\Drasavex) y abre Drasavex.exe desde esa carpeta.",
            "fr" => "Le launcher a été ouvert depuis l'archive .zip (ou un dossier temporaire).\n\n" +
                "Ainsi, il se met à jour et télécharge à nouveau le jeu à chaque ouverture, et Windows supprime ces fichiers.\n\n" +
                "Extrayez d'abord le .zip dans un dossier (clic droit sur le .zip > \"Extraire tout...\", par exemple dans C:\\Games\\Drasavex) puis lancez Drasavex.exe depuis ce dossier.",
            _ => "The launcher was started from inside the .zip file (or a temporary folder).\n\n" +
                "From there it updates itself and downloads the game again every time it starts, and Windows deletes those files.\n\n" +
                "Extract the .zip to a folder first (right-click the .zip > \"Extract All...\", for example to C:\\Games\\Drasavex) and start Drasavex.exe from that folder.",
        };

        // Shown when a self-update was applied but the old version keeps starting.
        public static string UpdateDidNotApply(string lang, string current, string latest) => lang switch
        {
            "pt" => "O launcher não conseguiu se atualizar da versão " + current + " para a " + latest + ": " +
                "a atualização foi aplicada, mas a versão antiga continua sendo aberta.\n\n" +
                "Baixe o launcher de novo no site do Drasavex (game-launcher.example), extraia o .zip e substitua o Drasavex.exe na pasta do jogo. " +
                "Se continuar, adicione a pasta do jogo às exceções do antivírus.\n\nVocê ainda pode jogar com este launcher.",
            "es" => "El launcher no pudo actualizarse de la versión " + current + " a la " + latest + ": " +
                "la actualización se aplicó, pero se sigue abriendo la versión anterior.\n\n" +
                "Descarga el launcher de nuevo desde el sitio de Drasavex (game-launcher.example), extrae el .zip y reemplaza Drasavex.exe en la carpeta del juego. " +
                "Si continúa, añade la carpeta del juego a las excepciones del antivirus.\n\nAún puedes jugar con este launcher.",
            "fr" => "Le launcher n'a pas pu passer de la version " + current + " à la " + latest + " : " +
                "la mise à jour a été appliquée, mais l'ancienne version continue de s'ouvrir.\n\n" +
                "Téléchargez à nouveau le launcher sur le site de Drasavex (game-launcher.example), extrayez le .zip et remplacez Drasavex.exe dans le dossier du jeu. " +
                "Si cela continue, ajoutez le dossier du jeu aux exceptions de l'antivirus.\n\nVous pouvez toujours jouer avec ce launcher.",
            _ => "The launcher could not update itself from " + current + " to " + latest + ": " +
                "the update was applied, but the old version keeps starting.\n\n" +
                "Download the launcher again from the Drasavex website (game-launcher.example), extract the .zip and replace Drasavex.exe in your game folder. " +
                "If it keeps happening, add the game folder to your antivirus exceptions.\n\nYou can still play with this launcher.",
        };
    }
}
