/*
 * Picks one language code once, at type initialization, from data/locale.cfg or else from the
 * operating system's UI language. It turns that code into a column index and a matching
 * CultureInfo. Get then reads that column from a table of translated strings keyed by name, and
 * Upper capitalizes text under the chosen culture. Language, column and culture are all fixed for
 * the life of the process. Changing the language needs a restart.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Pelveno
{
    /// <summary>
    /// Textele patcher-ului in cele 12 limbi ale jocului, in ordinea listei din setari:
    /// 0 ro, 1 en, 2 de, 3 es, 4 fr, 5 gr, 6 hu, 7 it, 8 pl, 9 pt, 10 tr, 11 cs.
    /// Limba campaniei vine din data/locale.cfg (ro/en/de/es/fr/gr/hu/it/pl/pt/tr/cz); fara
    /// el, se foloseste limba sistemului de operare.
    /// </summary>
    public static class Texts
    {
        /// <summary>
        /// The position of each code is the column index used everywhere else. The culture array in
        /// MakeCulture and every row of s_texts must list languages in this same order. "gr" and
        /// "cz" are the codes stored here and in locale.cfg, not the ISO names "el" and "cs".
        /// Adding a language means appending a code here, a culture name in MakeCulture and a
        /// string at the same position in each row.
        /// </summary>
        private static readonly string[] s_codes = { "ro", "en", "de", "es", "fr", "gr", "hu", "it", "pl", "pt", "tr", "cz" };

        /// <summary>
        /// Static initializers run in textual order, so Lang must stay above s_column and s_column
        /// above Culture. If the order changed, s_column would be computed while Lang is still
        /// null, giving -1 and breaking every lookup.
        /// </summary>
        public static readonly string Lang = DetectLang();
        /// <summary>
        /// DetectLang can only return a member of s_codes: the file value is checked against the
        /// array, and every switch branch returns a listed code. This index is therefore always
        /// between 0 and 11.
        /// </summary>
        private static readonly int s_column = Array.IndexOf(s_codes, Lang);
        public static readonly CultureInfo Culture = MakeCulture();

        /// <summary>
        /// Prefers the language written in locale.cfg and otherwise derives it from the UI culture.
        /// English is the last resort.
        /// </summary>
        private static string DetectLang()
        {
            try
            {
                // The path is based on the application's base directory, not the working
                // directory. Launching from another folder still finds the same file.
                string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "locale.cfg");
                if (File.Exists(file))
                {
                    // Surrounding whitespace and case are ignored, so a file containing " DE"
                    // followed by a newline yields "de".
                    string c = File.ReadAllText(file).Trim().ToLowerInvariant();
                    // Only exact entries of s_codes are accepted. A file holding "el" or "cs" is
                    // rejected here and falls through to the operating-system check, as does an
                    // unreadable file, since any exception is swallowed.
                    if (Array.IndexOf(s_codes, c) >= 0) return c;
                }
            }
            catch { }
            // Maps the UI culture's two-letter ISO name onto this program's own codes. Only the
            // ISO names that differ from the stored codes need special care.
            switch (CultureInfo.CurrentUICulture.TwoLetterISOLanguageName)
            {
                case "ro": return "ro";
                case "de": return "de";
                case "es": return "es";
                case "fr": return "fr";
                // Greek is "el" in ISO but "gr" in the language list.
                case "el": return "gr";
                case "hu": return "hu";
                case "it": return "it";
                case "pl": return "pl";
                case "pt": return "pt";
                case "tr": return "tr";
                // Czech is "cs" in ISO but "cz" in the language list.
                case "cs": return "cz";
                // Any language without a column, for example Japanese, falls back to English.
                default: return "en";
            }
        }

        /// <summary>
        /// Builds the specific culture for the chosen column. It is used for upper-casing and is
        /// exposed for the rest of the program.
        /// </summary>
        private static CultureInfo MakeCulture()
        {
            // Index-aligned with s_codes: column 1 ("en") becomes en-GB, column 5 ("gr") el-GR and
            // column 11 ("cz") cs-CZ.
            string[] cultures = { "ro-RO", "en-GB", "de-DE", "es-ES", "fr-FR", "el-GR", "hu-HU", "it-IT", "pl-PL", "pt-PT", "tr-TR", "cs-CZ" };
            // If the system cannot create the named culture, the invariant culture is used.
            // Upper-casing then follows invariant rules rather than language-specific ones.
            try { return new CultureInfo(cultures[s_column]); }
            catch { return CultureInfo.InvariantCulture; }
        }

        /// <summary>ToUpper in limba campaniei; in gr se scot si accentele (canonul lor).</summary>
        public static string Upper(string text)
        {
            // A null input is treated as an empty string, so callers always get a string back.
            string u = (text ?? "").ToUpper(Culture);
            // Only Greek gets the extra accent stripping. Every other language returns the
            // culture-aware upper-case text as is.
            if (Lang != "gr") return u;
            var sb = new System.Text.StringBuilder();
            // Decomposition splits each accented letter into a base letter plus combining marks,
            // which the loop below drops. For example, "ή" upper-cases to "Ή", decomposes to "Η"
            // plus a combining acute accent, and ends as plain "Η". Diaeresis marks are removed
            // the same way.
            string d = u.Normalize(System.Text.NormalizationForm.FormD);
            for (int i = 0; i < d.Length; i++)
                if (CharUnicodeInfo.GetUnicodeCategory(d[i]) != UnicodeCategory.NonSpacingMark)
                    sb.Append(d[i]);
            // Recomposes whatever characters remain, so the result is in composed form like
            // ordinary text.
            return sb.ToString().Normalize(System.Text.NormalizationForm.FormC);
        }

        /// <summary>Textul cheii in limba curenta; daca cheia nu exista, intoarce cheia.</summary>
        public static string Get(string key)
        {
            // Each row of s_texts holds one translation per column in s_codes order. Some rows are
            // templates: "error_other" ends in ": " and is used as a prefix to an exception
            // message, and "ends_in" keeps {0} before {1} in each language, for hours and then
            // minutes.
            string[] row;
            // An unknown key returns the key itself, so Get("foo") yields "foo"; a missing
            // translation shows up on screen instead of throwing.
            return s_texts.TryGetValue(key, out row) ? row[s_column] : key;
        }

        // order: ro, en, de, es, fr, gr, hu, it, pl, pt, tr, cz
        private static readonly Dictionary<string, string[]> s_texts = new Dictionary<string, string[]>
        {
            { "checking_server", new[] { "Se verifică serverul de update...", "Checking the update server...", "Update-Server wird geprüft...", "Comprobando el servidor de actualizaciones...", "Vérification du serveur de mise à jour...", "Έλεγχος του server ενημερώσεων...", "A frissítési szerver ellenőrzése...", "Controllo del server di aggiornamento...", "Sprawdzanie serwera aktualizacji...", "A verificar o servidor de atualizações...", "Güncelleme sunucusu kontrol ediliyor...", "Kontrola aktualizačního serveru..." } },
            { "checking_files", new[] { "Se verifică fișierele jocului...", "Checking the game files...", "Spieldateien werden geprüft...", "Comprobando los archivos del juego...", "Vérification des fichiers du jeu...", "Έλεγχος των αρχείων του παιχνιδιού...", "A játékfájlok ellenőrzése...", "Controllo dei file del gioco...", "Sprawdzanie plików gry...", "A verificar os ficheiros do jogo...", "Oyun dosyaları kontrol ediliyor...", "Kontrola herních souborů..." } },
            { "downloading", new[] { "Se descarcă actualizarea...", "Downloading the update...", "Update wird heruntergeladen...", "Descargando la actualización...", "Téléchargement de la mise à jour...", "Λήψη της ενημέρωσης...", "A frissítés letöltése...", "Download dell'aggiornamento...", "Pobieranie aktualizacji...", "A transferir a atualização...", "Güncelleme indiriliyor...", "Stahování aktualizace..." } },
            { "verifying", new[] { "Se verifică fișierul descărcat...", "Verifying the downloaded file...", "Heruntergeladene Datei wird geprüft...", "Comprobando el archivo descargado...", "Vérification du fichier téléchargé...", "Έλεγχος του αρχείου που κατέβηκε...", "A letöltött fájl ellenőrzése...", "Controllo del file scaricato...", "Sprawdzanie pobranego pliku...", "A verificar o ficheiro transferido...", "İndirilen dosya doğrulanıyor...", "Kontrola staženého souboru..." } },
            { "retrying", new[] { "Conexiune întreruptă, se reîncearcă...", "Connection lost, retrying...", "Verbindung unterbrochen, neuer Versuch...", "Conexión perdida, reintentando...", "Connexion perdue, nouvelle tentative...", "Η σύνδεση χάθηκε, νέα προσπάθεια...", "Megszakadt a kapcsolat, újrapróbálkozás...", "Connessione persa, nuovo tentativo...", "Połączenie przerwane, ponawianie...", "Ligação perdida, a tentar de novo...", "Bağlantı kesildi, yeniden deneniyor...", "Spojení přerušeno, zkouším znovu..." } },
            { "self_update", new[] { "Se actualizează patcher-ul...", "Updating the patcher...", "Patcher wird aktualisiert...", "Actualizando el patcher...", "Mise à jour du patcher...", "Ενημέρωση του patcher...", "A patcher frissítése...", "Aggiornamento del patcher...", "Aktualizowanie patchera...", "A atualizar o patcher...", "Patcher güncelleniyor...", "Aktualizace patcheru..." } },
            { "ready", new[] { "Jocul este actualizat. Spor la joc!", "The game is up to date. Have fun!", "Das Spiel ist aktuell. Viel Spaß!", "El juego está actualizado. ¡Diviértete!", "Le jeu est à jour. Bon jeu !", "Το παιχνίδι είναι ενημερωμένο. Καλή διασκέδαση!", "A játék naprakész. Jó szórakozást!", "Il gioco è aggiornato. Buon divertimento!", "Gra jest aktualna. Miłej zabawy!", "O jogo está atualizado. Diverte-te!", "Oyun güncel. İyi eğlenceler!", "Hra je aktuální. Hodně zábavy!" } },
            { "error_server", new[] { "Serverul de update nu răspunde. Verifică internetul și încearcă din nou.", "The update server does not answer. Check your internet and try again.", "Der Update-Server antwortet nicht. Prüfe deine Internetverbindung und versuche es erneut.", "El servidor de actualizaciones no responde. Comprueba tu conexión a internet y vuelve a intentarlo.", "Le serveur de mise à jour ne répond pas. Vérifie ta connexion internet et réessaie.", "Ο server ενημερώσεων δεν απαντά. Έλεγξε τη σύνδεσή σου στο internet και δοκίμασε ξανά.", "A frissítési szerver nem válaszol. Ellenőrizd az internetkapcsolatot, és próbáld újra.", "Il server di aggiornamento non risponde. Controlla la connessione internet e riprova.", "Serwer aktualizacji nie odpowiada. Sprawdź połączenie z internetem i spróbuj ponownie.", "O servidor de atualizações não responde. Verifica a tua ligação à internet e tenta de novo.", "Güncelleme sunucusu yanıt vermiyor. İnternet bağlantını kontrol et ve tekrar dene.", "Aktualizační server neodpovídá. Zkontroluj připojení k internetu a zkus to znovu." } },
            { "error_files", new[] { "Un fișier al jocului nu poate fi înlocuit. Închide jocul și încearcă din nou.", "A game file cannot be replaced. Close the game and try again.", "Eine Spieldatei kann nicht ersetzt werden. Schließe das Spiel und versuche es erneut.", "No se puede reemplazar un archivo del juego. Cierra el juego y vuelve a intentarlo.", "Un fichier du jeu ne peut pas être remplacé. Ferme le jeu et réessaie.", "Ένα αρχείο του παιχνιδιού δεν μπορεί να αντικατασταθεί. Κλείσε το παιχνίδι και δοκίμασε ξανά.", "Egy játékfájlt nem lehet lecserélni. Zárd be a játékot, és próbáld újra.", "Un file del gioco non può essere sostituito. Chiudi il gioco e riprova.", "Nie można zastąpić pliku gry. Zamknij grę i spróbuj ponownie.", "Um ficheiro do jogo não pode ser substituído. Fecha o jogo e tenta de novo.", "Bir oyun dosyası değiştirilemiyor. Oyunu kapat ve tekrar dene.", "Herní soubor nelze nahradit. Zavři hru a zkus to znovu." } },
            { "error_other", new[] { "Actualizarea nu a reușit: ", "The update failed: ", "Das Update ist fehlgeschlagen: ", "La actualización ha fallado: ", "La mise à jour a échoué : ", "Η ενημέρωση απέτυχε: ", "A frissítés nem sikerült: ", "L'aggiornamento non è riuscito: ", "Aktualizacja nie powiodła się: ", "A atualização falhou: ", "Güncelleme başarısız oldu: ", "Aktualizace se nezdařila: " } },
            { "game_running", new[] { "Există o actualizare nouă, dar jocul este deschis. Închide toate clienturile ca să poată fi actualizat.", "There is a new update, but the game is running. Close every client so it can be updated.", "Es gibt ein neues Update, aber das Spiel läuft. Schließe alle Clients, damit es aktualisiert werden kann.", "Hay una actualización nueva, pero el juego está abierto. Cierra todos los clientes para poder actualizarlo.", "Une nouvelle mise à jour est disponible, mais le jeu est ouvert. Ferme tous les clients pour qu'il puisse être mis à jour.", "Υπάρχει νέα ενημέρωση, αλλά το παιχνίδι είναι ανοιχτό. Κλείσε όλους τους clients για να ενημερωθεί.", "Új frissítés érhető el, de a játék fut. Zárj be minden klienst, hogy frissíthető legyen.", "C'è un nuovo aggiornamento, ma il gioco è aperto. Chiudi tutti i client per poterlo aggiornare.", "Jest nowa aktualizacja, ale gra jest uruchomiona. Zamknij wszystkie klienty, aby można ją było zaktualizować.", "Há uma atualização nova, mas o jogo está aberto. Fecha todos os clientes para poder ser atualizado.", "Yeni bir güncelleme var ama oyun açık. Güncellenebilmesi için tüm istemcileri kapat.", "Je k dispozici nová aktualizace, ale hra běží. Zavři všechny klienty, aby mohla být aktualizována." } },
            { "ready_second", new[] { "Jocul este deja deschis și actualizat: poți porni încă un client.", "The game is already open and up to date: you can start one more client.", "Das Spiel ist bereits geöffnet und aktuell: Du kannst einen weiteren Client starten.", "El juego ya está abierto y actualizado: puedes abrir otro cliente.", "Le jeu est déjà ouvert et à jour : tu peux lancer un autre client.", "Το παιχνίδι είναι ήδη ανοιχτό και ενημερωμένο: μπορείς να ανοίξεις ακόμα έναν client.", "A játék már nyitva van és naprakész: elindíthatsz még egy klienst.", "Il gioco è già aperto e aggiornato: puoi avviare un altro client.", "Gra jest już otwarta i aktualna: możesz uruchomić kolejny klient.", "O jogo já está aberto e atualizado: podes abrir mais um cliente.", "Oyun zaten açık ve güncel: bir istemci daha başlatabilirsin.", "Hra už je otevřená a aktuální: můžeš spustit další klient." } },
            { "start", new[] { "Joacă", "Start game", "Spielen", "Jugar", "Jouer", "Παίξε", "Játék", "Gioca", "Graj", "Jogar", "Oyna", "Hrát" } },
            { "retry", new[] { "REÎNCEARCĂ", "RETRY", "NOCHMAL", "REINTENTAR", "RÉESSAYER", "ΞΑΝΑ", "ÚJRA", "RIPROVA", "PONÓW", "REPETIR", "TEKRAR", "ZNOVU" } },
            { "settings", new[] { "Setări", "Settings", "Einstellungen", "Ajustes", "Paramètres", "Ρυθμίσεις", "Beállítások", "Impostazioni", "Ustawienia", "Definições", "Ayarlar", "Nastavení" } },
            { "website", new[] { "Site", "Website", "Webseite", "Web", "Site", "Ιστοσελίδα", "Weboldal", "Sito", "Strona", "Site", "Site", "Web" } },
            { "news", new[] { "Noutăți", "News", "Neuigkeiten", "Noticias", "Actualités", "Νέα", "Hírek", "Notizie", "Aktualności", "Notícias", "Haberler", "Novinky" } },
            { "no_news", new[] { "Nu există noutăți.", "No news.", "Keine Neuigkeiten.", "No hay noticias.", "Aucune actualité.", "Δεν υπάρχουν νέα.", "Nincsenek hírek.", "Nessuna notizia.", "Brak aktualności.", "Não há notícias.", "Haber yok.", "Žádné novinky." } },
            { "file", new[] { "Fișier", "File", "Datei", "Archivo", "Fichier", "Αρχείο", "Fájl", "File", "Plik", "Ficheiro", "Dosya", "Soubor" } },
            { "total", new[] { "Total", "Total", "Gesamt", "Total", "Total", "Σύνολο", "Összesen", "Totale", "Razem", "Total", "Toplam", "Celkem" } },
            { "missing_client", new[] { "metin2client.exe nu a fost găsit în acest folder.", "metin2client.exe was not found in this folder.", "metin2client.exe wurde in diesem Ordner nicht gefunden.", "No se encontró metin2client.exe en esta carpeta.", "metin2client.exe est introuvable dans ce dossier.", "Το metin2client.exe δεν βρέθηκε σε αυτόν τον φάκελο.", "A metin2client.exe nem található ebben a mappában.", "metin2client.exe non è stato trovato in questa cartella.", "Nie znaleziono metin2client.exe w tym folderze.", "O metin2client.exe não foi encontrado nesta pasta.", "metin2client.exe bu klasörde bulunamadı.", "Soubor metin2client.exe nebyl v této složce nalezen." } },
            { "progress_done", new[] { "Descărcare finalizată", "Download completed", "Download abgeschlossen", "Descarga completada", "Téléchargement terminé", "Η λήψη ολοκληρώθηκε", "Letöltés kész", "Download completato", "Pobieranie zakończone", "Transferência concluída", "İndirme tamamlandı", "Stahování dokončeno" } },
            { "progress_failed", new[] { "Actualizare oprită", "Update stopped", "Update angehalten", "Actualización detenida", "Mise à jour arrêtée", "Η ενημέρωση σταμάτησε", "Frissítés leállítva", "Aggiornamento interrotto", "Aktualizacja zatrzymana", "Atualização parada", "Güncelleme durdu", "Aktualizace zastavena" } },
            { "ready_short", new[] { "Gata de joc", "Ready to play", "Bereit zum Spielen", "Listo para jugar", "Prêt à jouer", "Έτοιμο για παιχνίδι", "Indulhat a játék", "Pronto per giocare", "Gotowe do gry", "Pronto para jogar", "Oynamaya hazır", "Připraveno ke hře" } },
            { "events", new[] { "Evenimente", "Events", "Events", "Eventos", "Événements", "Εκδηλώσεις", "Események", "Eventi", "Wydarzenia", "Eventos", "Etkinlikler", "Události" } },
            { "no_events", new[] { "Niciun eveniment activ", "No active event", "Kein aktives Event", "Ningún evento activo", "Aucun événement actif", "Καμία ενεργή εκδήλωση", "Nincs aktív esemény", "Nessun evento attivo", "Brak aktywnych wydarzeń", "Nenhum evento ativo", "Aktif etkinlik yok", "Žádná aktivní událost" } },
            { "ends_in", new[] { "Se termină în {0}h {1}m", "Ends in {0}h {1}m", "Endet in {0}h {1}m", "Termina en {0}h {1}m", "Se termine dans {0}h {1}m", "Λήγει σε {0}ώ {1}λ", "Még {0} ó {1} p", "Termina tra {0}h {1}m", "Kończy się za {0} h {1} min", "Termina em {0}h {1}m", "{0}s {1}dk sonra bitiyor", "Končí za {0} h {1} min" } },
            { "itemshop", new[] { "Itemshop", "Item shop", "Item-Shop", "Tienda", "Boutique", "Item Shop", "Tárgybolt", "Negozio", "Sklep", "Loja", "Nesne Market", "Item Shop" } },
            { "visit_shop", new[] { "Vizitează Itemshop-ul", "Visit the Item Shop", "Zum Item-Shop", "Visita la Tienda", "Visiter la boutique", "Επίσκεψη στο Item Shop", "Irány a tárgybolt", "Visita il negozio", "Odwiedź sklep", "Visita a Loja", "Nesne Market'e git", "Navštiv Item Shop" } },
            { "banner_default", new[] { "Bine ai venit pe Pelveno!", "Welcome to Pelveno!", "Willkommen bei Pelveno!", "¡Bienvenido a Pelveno!", "Bienvenue sur Pelveno !", "Καλώς ήρθες στο Pelveno!", "Üdvözlünk az Pelveno-n!", "Benvenuto su Pelveno!", "Witaj na Pelveno!", "Bem-vindo ao Pelveno!", "Pelveno'ye hoş geldin!", "Vítej na Pelveno!" } },
        };
    }
}
