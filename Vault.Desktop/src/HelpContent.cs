/*
 * Holds the app's built-in help as fixed German text data, with no loading, parsing or logic. Each
 * help topic is a Topic record carrying a HelpTopic id, a title, a summary and an ordered list of
 * Section records. Each section has a heading, its numbered steps and an optional Screenshot. A
 * topic may also carry its own image file name and caption. All the content lives in one static
 * array, which is built once when the class is first used. Anything that shows help reads from
 * that array, and its element order is the only ordering the data has.
 */
using Avalonia.Controls;
using System;

namespace Vault.Desktop;

/// <summary>
/// Serves only as a container: the static array of topics plus the three nested record types that
/// describe their shape. Because the class is static and internal, there is a single shared copy of
/// the content for the whole assembly, and nothing outside the assembly can reach it. Adding or
/// changing a help page means editing the array initializer; no registration step elsewhere in this
/// class is needed.
/// </summary>
internal static class HelpContent
{
    /// <summary>
    /// Sixteen topics, each with a distinct HelpTopic value, so a search by Id finds exactly one
    /// match for each of these values. Nothing here enforces that uniqueness; a duplicate Id would
    /// simply add a second element. The field is readonly, so the array reference cannot be
    /// replaced after the type initializer runs. The elements and inner arrays are ordinary arrays,
    /// so readonly does not stop writes to them. The target-typed new(...) calls resolve to Topic
    /// at the outer level and to Section inside each sections list, based on the declared parameter
    /// types.
    /// </summary>
    internal static readonly Topic[] Topics =
    [
        new(
            HelpTopic.CreateVault,
            "Ersten Tresor erstellen",
            "Ein Tresor ist die verschlüsselte Datei mit deinen Zugangsdaten. Für den Einstieg kannst du sie auf deinem PC speichern.",
            [
                new("Tresordatei anlegen",
                [
                    "Starte Samabhash und wähle im Startfenster „Erstellen“. Lass unter „Speicherort“ die Auswahl „Lokale Datei“ stehen.",
                    "Klicke auf „Auswählen…“. Wähle im Dateidialog einen Ordner, den du wiederfindest, und einen Dateinamen wie MeinTresor.pvault.",
                    "Wähle „Selbst festlegen“. Gib dein Masterpasswort ein und wiederhole es im zweiten Feld. Es muss mindestens acht Zeichen lang sein. Die Anzeige unter den Feldern bewertet die Stärke.",
                    "Klicke auf „Tresor erstellen“. Links erscheinen die Kategorien. Lege über „Neu aus Vorlage“ deinen ersten Eintrag an."
                ]),
                new("Wenn du ein Passwort generieren lässt",
                [
                    "Wähle „Generieren“. Samabhash füllt ein starkes Masterpasswort ein.",
                    "Mit „Neu erzeugen“ bekommst du ein anderes Passwort. Mit dem Auge kannst du es ansehen, mit „Kopieren“ übernehmen. Bewahre es sicher auf, bevor du den Tresor erstellst."
                ]),
                new("Optional eine Schlüsseldatei hinzufügen",
                [
                    "Klicke vor dem Erstellen auf „Schlüsseldatei erzeugen…“. Wähle einen getrennten Speicherort, zum Beispiel einen USB-Stick.",
                    "Prüfe, ob der Dateiname im Startfenster angezeigt wird. Erstelle dann den Tresor. Du brauchst ab jetzt Masterpasswort und diese .pvkey-Datei. Bewahre eine Kopie der Schlüsseldatei getrennt vom Tresor auf. Ihr Pfad steht ab dem Speichern als lesbarer Hinweis in der Tresordatei."
                ])
            ],
            "tresor-erstellen.webp",
            "Beim Erstellen siehst du die Wiederholung des Masterpassworts und die Anzeige für seine Stärke."),

        new(
            HelpTopic.OpenVault,
            "Tresor wieder öffnen",
            "Samabhash merkt sich den zuletzt erfolgreich verwendeten Speicherort. Du kannst jederzeit eine andere Tresordatei wählen.",
            [
                new("Eine vorhandene Datei entsperren",
                [
                    "Wähle im Startfenster „Öffnen“. Für eine Datei auf deinem PC, USB-Stick oder in deinem synchronisierten Cloud-Ordner wählst du „Lokale Datei“.",
                    "Prüfe den angezeigten Pfad. Falls er fehlt oder auf eine andere Datei zeigt, klicke auf „Auswählen…“ und suche die passende Datei mit der Endung .pvault.",
                    "Gib das Masterpasswort ein. Prüfe bei einem Tresor mit Schlüsseldatei den angezeigten Pfad. Wähle die zugehörige .pvkey-Datei über „Datei auswählen…“, wenn das Pfadfeld leer ist oder die Datei inzwischen woanders liegt.",
                    "Klicke auf „Tresor öffnen“. Bei Erfolg siehst du die Kategorien und Einträge deines Tresors. Oben steht sein Speicherort."
                ]),
                new("Vorausgefüllten Schlüsseldateipfad verwenden",
                [
                    "Bei einer lokalen Tresordatei kann Samabhash einen gespeicherten Pfad schon bei der Auswahl in die Anmeldemaske übernehmen. Der Pfad ist im Dateikopf lesbar. Die .pvkey-Datei bewahrst du getrennt auf.",
                    "Wenn die Schlüsseldatei umgezogen ist, wähle sie am neuen Ort aus. Samabhash merkt sich den erfolgreichen Pfad am Gerät und übernimmt ihn beim nächsten Speichern in die Tresordatei."
                ],
                new Screenshot("schluessel-anmeldung.webp", "Die Anmeldemaske zeigt den vorausgefüllten Schlüsseldateipfad unter dem Masterpasswort.")),
                new("Einen bisher unbekannten Pfad bestätigen",
                [
                    "Stammt der Pfad aus der Tresordatei und wurde hier bisher nicht erfolgreich verwendet, fragt Samabhash beim Öffnen nach. Prüfe den vollständigen Pfad und bestätige mit „Schlüsseldatei verwenden“, wenn du den Speicherort kennst.",
                    "Wähle ansonsten „Abbrechen“ und trage über „Datei auswählen…“ den richtigen Ort ein."
                ],
                new Screenshot("schluessel-bestaetigen.webp", "Vor dem ersten Zugriff zeigt Samabhash den vollständigen Pfad aus der Tresordatei an.")),
                new("Fertig mit der Arbeit?",
                [
                    "Speichere zuerst den bearbeiteten Eintrag. Klicke dann oben rechts auf „Tresor schließen“. Du landest wieder im Startfenster.",
                    "Ist noch ein Entwurf offen, kannst du ihn speichern, verwerfen oder weiterbearbeiten. Die Karte „Tresorsicherheit“ in den allgemeinen Einstellungen bietet eine zusätzliche Sperre bei Inaktivität."
                ])
            ],
            "tresor.webp",
            "Unter dem Masterpasswort kannst du die passende Schlüsseldatei auswählen."),

        new(
            HelpTopic.Troubleshooting,
            "Wenn etwas klemmt",
            "Die Meldung am unteren Fensterrand nennt oft den Grund. Wenn der Text abgeschnitten ist, halte den Mauszeiger darauf.",
            [
                new("„Entsperren fehlgeschlagen“",
                [
                    "Prüfe zuerst den Dateinamen und Ordner. Vielleicht ist noch ein anderer Tresor oder eine alte Kopie vorausgewählt.",
                    "Prüfe Feststelltaste (Caps Lock), Tastaturlayout und Sonderzeichen. Wenn du allein am Bildschirm bist, kannst du die Eingabe kurz über das Auge prüfen. Klicke danach erneut darauf, um sie zu verdecken.",
                    "Prüfe, ob die ursprüngliche Schlüsseldatei ausgewählt ist. Eine neu erzeugte Datei passt zu einem bereits bestehenden Tresor nicht. Steht unten eine Wartezeit, lass sie vor dem nächsten Versuch ablaufen."
                ]),
                new("Masterpasswort vergessen oder Schlüsseldatei fehlt",
                [
                    "Wenn du Windows Hello bereits für diesen Tresor eingerichtet hast, versuche „Mit Windows Hello öffnen“ auf demselben Rechner und Windows-Konto. Eine eingerichtete Schlüsseldatei brauchst du weiterhin.",
                    "Suche nach deiner sicher verwahrten Kopie der Schlüsseldatei und deinem hinterlegten Masterpasswort. Samabhash kann ein vergessenes Masterpasswort oder eine verlorene Schlüsseldatei nicht zurücksetzen."
                ]),
                new("Eingabefeld oder Tastatursymbol ist grau",
                [
                    "Öffne einen Eintrag in einem beschreibbaren Tresor. Wähle das gewünschte Eingabefeld und tippe oder öffne die Bildschirmtastatur.",
                    "Beim Erstellen eines Tresors gibt „Generieren“ ein schreibgeschütztes Masterpasswort vor. Wähle „Selbst festlegen“, wenn du es eintippen möchtest.",
                    "Erscheint „Schreibgeschützt“, prüfe, ob der Speicherort Schreibzugriff erlaubt. Bei einem USB-Stick oder synchronisierten Ordner kann eine neue Anmeldung oder ein anderer Speicherort nötig sein."
                ]),
                new("Ein Eintrag scheint verschwunden",
                [
                    "Wähle links „Alle Einträge“ und lösche den Suchtext. So kannst du prüfen, ob der Eintrag durch eine Kategorie oder Suche ausgeblendet war.",
                    "Prüfe oben den Speicherort des geöffneten Tresors. Wenn der Eintrag gelöscht wurde, öffne „Datei → Papierkorb“."
                ]),
                new("Tresordatei wurde nicht gefunden",
                [
                    "Prüfe, ob der USB-Stick angeschlossen ist oder dein Cloud-Ordner vollständig synchronisiert wurde. Öffne im Explorer den Ordner, in dem deine .pvault-Datei liegen sollte.",
                    "Klicke in Samabhash auf „Auswählen…“ und wähle die vorhandene Datei. Wenn du nur noch eine Sicherungskopie hast, öffne diese. „Erstellen“ ist für einen neuen, leeren Tresor."
                ])
            ]),

        new(
            HelpTopic.Entries,
            "Einträge und Notizen",
            "Du kannst dieselben Schritte für Webseiten, E-Mail, Bank, WLAN und andere Vorlagen verwenden.",
            [
                new("Einen Eintrag bearbeiten und speichern",
                [
                    "Wähle einen Eintrag aus. In einem beschreibbaren Tresor kannst du ihn direkt bearbeiten.",
                    "Passe den Titel an. Unter „Details“ kannst du die Kategorie und die Felder ändern. Bei einer Webseite sind das etwa Webadresse, Benutzername und Passwort.",
                    "Klicke auf „Notizen“, um einen Text zu ergänzen oder zu ändern. Über „Details“ gelangst du zurück zu den Feldern.",
                    "Klicke unten auf „Eintrag speichern“, um Änderungen zu übernehmen, oder auf „Verwerfen“, um zum gespeicherten Stand zurückzukehren. Beim Wechsel zu einem anderen Eintrag oder einer Kategorie fragt Samabhash nach offenen Änderungen."
                ],
                new Screenshot("eintrag.webp", "Der geöffnete Eintrag ist direkt bearbeitbar. Die vier Reiter und die Speicheraktion sind im selben Fenster.")),
                new("Einen neuen Eintrag anlegen",
                [
                    "Öffne den Tresor und klicke auf „Neu aus Vorlage“. Wähle einen Typ wie „Webseite“ oder öffne „Aus eigener Vorlage…“.",
                    "Gib dem Eintrag einen Titel, fülle die Felder aus und klicke auf „Eintrag speichern“."
                ],
                new Screenshot("neu-aus-vorlage.webp", "Die eigenen Vorlagen erreichst du unter den eingebauten Typen.")),
                new("Einträge und Kategorien finden",
                [
                    "Wähle links „Alle Einträge“ und suche nach dem Titel. Mit Strg+K öffnest du den Schnellzugriff. Dort kannst du auch ein Feld zum Kopieren auswählen.",
                    "Für eine neue Kategorie klicke links auf „+ Kategorie“. Beim Bearbeiten eines Eintrags kannst du die Kategorie im Reiter „Details“ zuweisen.",
                    "Mit A–Z, Z–A und dem Stern sortierst du die Liste. Zieh die senkrechten Trenner, um die Breite der Kategorien- und Eintragsliste zu ändern. Mit dem Pfeil neben „Kategorien“ klappst du die Leiste ein oder aus."
                ],
                new Screenshot("schnellzugriff.webp", "Im Schnellzugriff suchst du nach einem Eintrag und öffnest oder kopierst ausgewählte Zugangsdaten.")),
                new("Lange Feldwerte bearbeiten",
                [
                    "Lange Feldwerte und Texte mit Zeilenumbrüchen erscheinen unter „Details“ automatisch als mehrzeilige Memofelder. In längeren Feldern kannst du scrollen.",
                    "Bearbeite den Text direkt im Memofeld und übernimm ihn mit „Eintrag speichern“. Ein Feld aus einer Vorlage bleibt im Reiter „Details“. Unter „Notizen“ steht weiterhin die Notiz zum ganzen Eintrag."
                ],
                new Screenshot("memofeld.webp", "Ein mehrzeiliges Memofeld im Reiter Details.")),
                new("Kategorien per Rechtsklick verwalten",
                [
                    "Klicke mit der rechten Maustaste auf die Kategorie und wähle „Umbenennen…“ oder „Löschen…“. Wenn du eine Kategorie löschst, findest du ihre Einträge unter „Ohne Kategorie“."
                ]),
                new("Einträge per Rechtsklick verwalten und kopieren",
                [
                    "Klicke mit der rechten Maustaste auf den Eintrag und wähle „Umbenennen…“ oder „Löschen…“. Gelöschte Einträge landen im Papierkorb.",
                    "Mit „Alles kopieren“ übernimmst du den Titel, die Feldwerte einschließlich verdeckter Werte, die Notiz und die Namen der Dateien als Text in die Zwischenablage. Offene Änderungen am angeklickten Eintrag werden beim Kopieren mit übernommen."
                ]),
                new("Ein Feld hinzufügen oder löschen",
                [
                    "Unter „Details → Neues Feld“ kannst du für diesen Eintrag Text, Passwort, Webadresse, E-Mail, Memo, Zahl oder Telefonnummer hinzufügen. Wähle einen Namen und speichere den Eintrag. Ein Tresor mit solchen Feldern benötigt auf allen Geräten eine Samabhash-Ausgabe, die Zusatzfelder unterstützt.",
                    "Klicke mit der rechten Maustaste ins Feld und wähle „Feld löschen“. Feld und Inhalt verschwinden aus diesem Eintrag. Mit „Eintrag speichern“ übernimmst du die Änderung. Über „Verwerfen“ oder später über den Eintragsverlauf kannst du den früheren Stand zurückholen."
                ],
                new Screenshot("feld-loeschen.webp", "Im Rechtsklick-Menü des Feldes steht „Feld löschen“ unter den Zwischenablage-Aktionen.")),
                new("Weblinks öffnen",
                [
                    "Erkannte HTTP- oder HTTPS-Adressen stehen anklickbar unter Text- und Memofeldern. Bei einem Feld vom Typ Webadresse öffnet der kleine Pfeil den Link. Auf Post-its klickst du die unterstrichene Adresse direkt an.",
                    "Die Browserwahl findest du unter „Einstellungen → Allgemein → Browser → Browser für Weblinks“. Sie gilt für Links, die du in Samabhash öffnest."
                ])
            ]),

        new(
            HelpTopic.Attachments,
            "Bilder, PDFs und andere Anhänge",
            "Ein Eintrag kann Bilder im Reiter „Bilder“ und weitere Dateien im Reiter „Anhänge“ enthalten. Der Tresor verschlüsselt die Dateiinhalte und Namen zusammen mit dem Eintrag.",
            [
                new("Ein Bild importieren und ansehen",
                [
                    "Wähle einen Eintrag aus oder lege einen neuen an. Klicke im Reiter „Bilder“ auf „Bild importieren…“ und wähle eine PNG-, JPEG- oder WebP-Datei bis 5 MiB und 24 Megapixel.",
                    "Klicke auf „Eintrag speichern“, um das Bild verschlüsselt im Tresor zu speichern. Die Quelldatei bleibt am ursprünglichen Speicherort.",
                    "Markiere das Bild in der Liste und klicke auf „Ansehen…“. Die Vorschau erscheint im geöffneten Tresor."
                ],
                new Screenshot("eintrag-bilder.webp", "Im Reiter Bilder lassen sich importierte Bilder auswählen, ansehen und exportieren.")),
                new("PDFs und andere Dateien als Anhang speichern",
                [
                    "Öffne im Eintrag den Reiter „Anhänge“ und klicke auf „Datei importieren…“. Wähle eine PDF oder eine andere Datei bis 5 MiB und speichere den Eintrag.",
                    "Die maximale Größe des verschlüsselten Tresors beträgt 16 MiB. Darin zählen auch die Einträge, der Papierkorb und der Eintragsverlauf mit.",
                    "Wenn du einen Tresor mit Bildern oder Anhängen auf mehreren Rechnern nutzt, verwende überall Samabhash 0.6.2 in diesem Veröffentlichungsstand oder neuer."
                ],
                new Screenshot("eintrag-anhaenge.webp", "Die ausgewählte PDF kann direkt angesehen oder als Originaldatei exportiert werden.")),
                new("PDF-Seiten ansehen und Text kopieren",
                [
                    "Markiere einen PDF-Anhang und klicke auf „PDF ansehen…“. Nutze „Zurück“ und „Weiter“ zum Blättern oder aktiviere „Vergrößern“ zum Lesen von Details.",
                    "Wenn die Seite Text enthält, kannst du mit „Text kopieren“ den Seitentext übernehmen. Aktiviere „Textansicht“, um einen Abschnitt zu markieren und ihn mit „Text kopieren“ oder Strg+C in die Zwischenablage zu legen. Bei einer Bildseite ohne Textschicht zeigt Samabhash „Kein kopierbarer Text“.",
                    "Die Vorschau rendert Seiten im Arbeitsspeicher. Passwortgeschützte PDFs kannst du verschlüsselt ablegen und zum Öffnen in einem PDF-Programm exportieren."
                ],
                new Screenshot("pdf-vorschau.webp", "Die Vorschau zeigt die Seite und die Seitenanzahl. Mit „Textansicht“ wechselst du zur kopierbaren Textebene.")),
                new("Einzelne oder alle Dateien exportieren",
                [
                    "Markiere ein Bild oder einen Anhang und wähle „Exportieren…“. Mit „Alle Dateien exportieren…“ wählst du sämtliche Bilder und Anhänge des aktuellen Eintrags.",
                    "Wähle einen Zielordner für die unverschlüsselten Kopien. Bei Namensgleichheit vergibt Samabhash einen Nummernzusatz. Die Originaldaten bleiben im Tresor."
                ]),
                new("Bilder und Anhänge aus einem Eintrag entfernen",
                [
                    "Markiere die Datei im passenden Reiter, klicke auf „Entfernen“ und speichere den Eintrag. Mit „Verwerfen“ kehrst du vor dem Speichern zum vorherigen Stand zurück.",
                    "Der Eintragsverlauf, der Papierkorb und ältere verschlüsselte Sicherungen können Dateien aus früheren Eintragsständen enthalten."
                ])
            ]),

        new(
            HelpTopic.Passwords,
            "Passwörter und Tastatur",
            "Mit dem Tastatursymbol oben rechts öffnest du die Bildschirmtastatur unten rechts im Hauptfenster.",
            [
                new("Mit der Bildschirmtastatur tippen",
                [
                    "Wähle das gewünschte Eingabefeld und klicke oben rechts auf das Tastatursymbol.",
                    "Am Passwortfeld kannst du die Tastatur auch direkt über das Symbol neben dem Feld öffnen. Mit dem Auge blendest du das Passwort ein.",
                    "Klicke die Zeichen in der deutschen QWERTZ-Tastatur an. „Umschalt“ gilt für das nächste Zeichen, „Feststell“ bleibt aktiv, bis du es wieder ausschaltest. „Alt Gr“ zeigt Sonderzeichen wie @ oder €.",
                    "Mit den Pfeilen setzt du die Einfügemarke. Die Rücktaste löscht links davon, „Entf“ rechts davon. Klicke „Fertig“, um die Tastatur zu schließen."
                ],
                new Screenshot("tastatur.webp", "Das Symbol oben rechts öffnet die Bildschirmtastatur unten rechts im Hauptfenster.")),
                new("Passwörter prüfen und kopieren",
                [
                    "Unter „Eintrag → Passwort-Check“ siehst du Hinweise auf schwache oder mehrfach verwendete Passwörter. Wähle einen Treffer und klicke auf „Eintrag öffnen“.",
                    "Ein Passwort kannst du auch verdeckt kopieren. Unter „Einstellungen → Allgemein“ stellst du im Bereich „Zwischenablage“ ein, wann Samabhash seine kopierten Inhalte löscht."
                ],
                new Screenshot("passwort-check.webp", "Der lokale Passwort-Check meldet mehrfach verwendete Beispielpasswörter."))
            ]),

        new(
            HelpTopic.PasswordGenerator,
            "Passwortgenerator",
            "Beim Bearbeiten eines Eintrags findest du „Passwort generieren…“ unter dem Passwortfeld. Der Generator erstellt ein zufälliges Passwort für dieses Feld.",
            [
                new("Länge und Zeichenarten einstellen",
                [
                    "Unter „Länge“ stellst du die Anzahl der Zeichen ein. Erlaubt sind 4 bis 256 Zeichen, die Standardlänge ist 24. Wähle möglichst ein langes Passwort innerhalb der Vorgaben der Website.",
                    "Setze Häkchen bei den gewünschten Zeichenarten. Großbuchstaben sind A bis Z, Kleinbuchstaben a bis z, Zahlen 0 bis 9. Sonderzeichen sind zum Beispiel !, @ oder #.",
                    "Du brauchst mindestens ein Häkchen. Jede ausgewählte Zeichenart kommt im erzeugten Passwort mindestens einmal vor. Erlaubt eine Website zum Beispiel keine Sonderzeichen, entferne das entsprechende Häkchen."
                ]),
                new("Passwort einsetzen",
                [
                    "Klicke auf „Generieren und einsetzen“. Samabhash ersetzt den Wert im Passwortfeld und merkt sich die gewählte Länge und die Häkchen für das nächste Mal.",
                    "Klicke danach auf „Eintrag speichern“. Wenn du ein bestehendes Online-Konto umstellst, musst du das neue Passwort auch auf der Website im Dialog zum Ändern des Passworts speichern."
                ])
            ],
            "passwortgenerator.webp",
            "Der Generator mit der Längeneingabe und den vier Zeichenarten."),

        new(
            HelpTopic.Favorites,
            "Favoriten und Post-its",
            "Sternmarkierte Einträge erscheinen als Karten unter „Favoriten“ in der linken Seitenleiste. Über den Stern neben „Einträge“ sortierst du die Favoriten in der Liste nach oben.",
            [
                new("Kategorien und Eintragsliste anpassen",
                [
                    "Klicke auf den Pfeil neben „Kategorien“, um die Leiste ein- oder auszuklappen. Ziehe den senkrechten Trenner rechts neben „Kategorien“ oder „Einträge“, um die jeweilige Breite einzustellen."
                ]),
                new("Eine Karte hinzufügen",
                [
                    "Öffne einen Eintrag, hake „Als Favorit markieren“ an und speichere den Eintrag.",
                    "Klicke links auf „Favoriten“. Der Eintrag erscheint als Karte. Wenn du ihn vermisst, leere das Feld „Favoriten suchen“.",
                    "Klicke nach dem Bearbeiten wieder links auf „Favoriten“, um zur Kartenübersicht zurückzukehren. Bei offenen Änderungen kannst du speichern, verwerfen oder beim Eintrag bleiben."
                ]),
                new("Eine Karte nach Wunsch gestalten",
                [
                    "Halte die Maustaste am Punktgriff oben rechts und ziehe die Karte an ihren Platz. An den schrägen Strichen unten rechts ziehst du sie größer oder kleiner.",
                    "Klicke unten links auf „Farbe & Schrift“. Wähle eine Farbe und „Klein“, „Mittel“ oder „Groß“ für die Schrift. Position, Kartengröße und Schriftgröße werden pro Karte gespeichert.",
                    "Ein verdecktes Feld mit Inhalt hat neben dem Wert ein kleines Auge. Klicke darauf, um diesen Wert einzublenden, und erneut, um ihn wieder zu verdecken.",
                    "Halte zum Kopieren die Maustaste im Text gedrückt und markiere den gewünschten Teil. Per Rechtsklick kannst du die Auswahl oder einen verdeckten Wert kopieren. Über „Bearbeiten“ öffnest du den Eintrag direkt. Leere Felder bleiben auf der Karte ausgeblendet. „Löschen…“ verschiebt den ganzen Eintrag in den Papierkorb."
                ])
            ],
            "favoriten.webp",
            "Drei Post-its mit Eintragstiteln und Feldwerten. Die Adresse auf dem Vereinsportal-Post-it ist anklickbar."),

        new(
            HelpTopic.Templates,
            "Eigene Vorlagen",
            "Eine Vorlage legt die Felder und ihre Reihenfolge fest. Mit einer Vorlage für Vereinszugänge kannst du zum Beispiel eine Mitgliedsnummer speichern.",
            [
                new("Eine Vorlage bauen",
                [
                    "Öffne „Neu aus Vorlage → Vorlage erstellen…“. Der Vorlageneditor erscheint rechts im Hauptfenster. Vergib einen Namen, etwa Vereinszugang.",
                    "Klicke auf einen Feldtyp wie „Text“, „Webadresse“ oder „Memo“ und passe den Feldnamen an. Mit „Verdeckt“ erscheint der Feldwert mit Punkten. Bei Passwortfeldern ist das automatisch aktiv.",
                    "Ziehe den Griff links neben einem Feld, um es umzusortieren. Klicke anschließend auf „Speichern“. Die Reihenfolge gilt beim Bearbeiten und Anzeigen.",
                    "Wähle oben im Editor eine vorhandene Vorlage zum Bearbeiten aus. Mit „Speichern unter…“ legst du eine Kopie mit deinen Änderungen an.",
                    "Neue Einträge aus eigenen Vorlagen legst du über „Neu aus Vorlage → Aus eigener Vorlage…“ an."
                ],
                new Screenshot("vorlagen.webp", "Der Vorlageneditor erscheint rechts im Hauptfenster mit Feldtypen, Reihenfolge und Speicheraktionen.")),
                new("Die Vorlage auf einen anderen Rechner mitnehmen",
                [
                    "Schließe Samabhash und kopiere den Ordner „Vorlagen“ mit dem portablen Programmordner. Die Bibliothek steht am neuen Ort unter „Aus eigener Vorlage…“ zur Verfügung. Verwende auf beiden Rechnern dieselbe oder eine neuere Samabhash-Ausgabe, wenn du Feldtypen wie Memo, Passwort oder Webadresse in eigenen Vorlagen verwendest."
                ])
            ]),

        new(
            HelpTopic.Cloud,
            "Cloud und mehrere PCs",
            "Bei einer direkten Verbindung meldest du dich aus Samabhash beim Cloud-Dienst an. Bei einem synchronisierten Ordner öffnest du einfach die Tresordatei auf deiner Festplatte.",
            [
                new("Speicherort auswählen und verbinden",
                [
                    "Schließe einen geöffneten Tresor. Wähle im Startfenster den gewünschten Dienst unter „Speicherort“. Box, STRATO HiDrive und IONOS HiDrive erscheinen in dieser Ausgabe nicht als eigene Dienste.",
                    "Bei einer direkten Verbindung öffnet die Schaltfläche die Anmeldung im Standardbrowser. Melde dich dort an, bestätige den Zugriff und wechsle zurück zu Samabhash.",
                    "Wähle „Öffnen“ für einen vorhandenen Cloud-Tresor oder „Erstellen“ für einen neuen. Zum Entsperren gibst du dein Masterpasswort und bei Bedarf die Schlüsseldatei an."
                ],
                new Screenshot("cloud-auswahl.webp", "Im Startfenster unter „Speicherort“ den gewünschten Dienst wählen.")),
                new("Lokale Datei oder synchronisierter Ordner",
                [
                    "Wähle „Lokale Datei → Auswählen…“ und die .pvault-Datei auf der Festplatte, dem USB-Stick oder im synchronisierten Ordner deines Cloud-Clients.",
                    "Warte bei einem synchronisierten Ordner auf die vollständige Synchronisierung, bevor du den Tresor auf einem anderen Rechner öffnest."
                ]),
                new("OneDrive und Dropbox direkt verbinden",
                [
                    "Wähle „OneDrive → Bei Microsoft anmelden“. Der verschlüsselte Tresor liegt im App-Ordner deines Microsoft-Kontos.",
                    "Wähle „Dropbox → Bei Dropbox anmelden“. Der verschlüsselte Tresor liegt als samabhash.pvault im Dropbox-App-Ordner."
                ],
                new Screenshot("cloud-onedrive.webp", "OneDrive als Beispiel für die direkte Anmeldung im Standardbrowser.")),
                new("Direkte Google-Drive-Verbindung einrichten",
                [
                    "Für eine direkte Verbindung brauchst du eine eigene Desktop-App-Registrierung. Wähle oder erstelle in Google Cloud ein Projekt und aktiviere die Google Drive API.",
                    "Richte die App unter „Google Auth Platform“ ein. Für ein privates Google-Konto wähle „Extern“ und trage im Testmodus dein Konto als Testnutzer ein. Füge im Datenzugriff den Berechtigungsumfang https://www.googleapis.com/auth/drive.appdata hinzu.",
                    "Lege unter „Clients“ einen OAuth-Client vom Typ „Desktop-App“ an. Speichere die heruntergeladene JSON-Datei als Einstellungen/google-drive-client.json im Samabhash-Programmordner und bewahre sie privat auf.",
                    "Starte Samabhash und wähle „Google Drive → Bei Google anmelden“. Nach der Freigabe erstellst oder öffnest du deinen Tresor im App-Datenbereich. Verwende auf weiteren Rechnern dieselbe App-Registrierung und dasselbe Konto."
                ],
                new Screenshot("cloud-google-drive.webp", "Vor der Einrichtung der Desktop-App-Registrierung ist der Anmeldebutton grau.")),
                new("Proton Drive verbinden",
                [
                    "Wähle „Proton Drive → Bei Proton Drive anmelden“. Die mitgelieferte Proton Drive CLI öffnet die Anmeldung im Browser. Die verschlüsselten Stände findest du unter „Meine Dateien → Samabhash“.",
                    "Wenn der Anmeldebutton deaktiviert ist, prüfe den Hinweis in Samabhash. Die zu diesem Build passende offizielle CLI muss im Unterordner ProtonDrive neben Samabhash.exe liegen."
                ]),
                new("Nextcloud verbinden",
                [
                    "Wähle „Nextcloud“ und gib die HTTPS-Adresse deiner Instanz ein, zum Beispiel https://cloud.example. Klicke auf „Bei Nextcloud anmelden“ und bestätige den Zugriff im Browser.",
                    "Samabhash verwendet tresor.pvault im Hauptordner deiner Nextcloud-Dateien oder den zuletzt gewählten Tresorpfad."
                ],
                new Screenshot("cloud-nextcloud.webp", "Nextcloud mit einer beispielhaften HTTPS-Serveradresse.")),
                new("Eigener Server mit HTTPS-WebDAV",
                [
                    "Wähle „Eigener Server (HTTPS-WebDAV)“ und gib die vollständige HTTPS-Adresse der Tresordatei ein, zum Beispiel https://server.example/dav/tresor.pvault.",
                    "Trage bei Bedarf den WebDAV-Benutzernamen und das Passwort beziehungsweise das App-Passwort des Anbieters ein. Zum Öffnen des Tresors gibst du außerdem das Masterpasswort und bei Bedarf die Schlüsseldatei an."
                ],
                new Screenshot("cloud-webdav.webp", "WebDAV mit vollständigem Beispielpfad zur Tresordatei.")),
                new("Cloud-Anmeldung merken",
                [
                    "Aktiviere vor der Anmeldung „Anmeldung auf diesem Windows-Konto merken“, falls die Option angezeigt wird. Beim nächsten Start auf demselben Windows-Konto kann Samabhash den Zugang wiederverwenden.",
                    "Mit „Verbindung trennen“ entfernst du den gespeicherten Cloud-Zugang. Die Proton Drive CLI verwaltet ihre eigene Anmeldung. „Von Proton Drive CLI abmelden“ beendet auch die Anmeldung für eigenständige CLI-Aufrufe."
                ]),
                new("Fehlt der Anmeldebutton oder bleibt er grau?",
                [
                    "Lies den Hinweis direkt unter dem Button. Eine Ausgabe ohne Google-Drive-App-Registrierung kann sich dort noch nicht verbinden. Beim Proton Drive benötigt Samabhash die mit diesem Build kompatible offizielle Proton Drive CLI.",
                    "Wenn der Browser noch auf die Anmeldung oder Freigabe wartet, schließe diesen Schritt dort ab. Bei Zeitüberschreitung starte die Anmeldung erneut.",
                    "Für „Eigener Server (HTTPS-WebDAV)“ gib die vollständige HTTPS-Adresse der .pvault-Datei ein. Falls dein Server Zugangsdaten verlangt, fülle auch WebDAV-Benutzername und WebDAV-Passwort aus."
                ]),
                new("Denselben Tresor auf zwei PCs benutzen",
                [
                    "Melde dich bei direkter Cloud-Verbindung auf beiden Rechnern beim selben Cloud-Konto an. Bei einem synchronisierten Ordner wähle auf beiden Rechnern die gleiche synchronisierte .pvault-Datei.",
                    "Beende die Bearbeitung auf PC 1 mit „Eintrag speichern“ und „Tresor schließen“. Bei einem synchronisierten Ordner warte, bis dein Cloud-Programm die Synchronisierung dort und auf PC 2 abgeschlossen hat.",
                    "Öffne den Tresor erst dann auf PC 2. So arbeitest du mit dem aktuellen Stand."
                ]),
                new("Meldung „Tresor wurde geändert“",
                [
                    "Samabhash bricht das Speichern ab, wenn am Speicherort inzwischen ein anderer Stand liegt. Wähle bei einem offenen Entwurf „Zurück zum Entwurf“. Prüfe deine noch offenen Änderungen und halte sie bei Bedarf sicher fest.",
                    "Schließe den Tresor und öffne den aktuellen Stand. Übertrage deine Änderungen anschließend in diesen Stand. Bei einer Synchronisierung prüfe vorher, ob sie abgeschlossen ist."
                ])
            ]),

        new(
            HelpTopic.Settings,
            "Einstellungen und automatisches Öffnen",
            "Unter „Einstellungen → Allgemein“ findest du die Optionen in Karten. Wähle unten „Speichern“, um Änderungen zu übernehmen.",
            [
                new("Die passenden Karten finden",
                [
                    "Unter „Darstellung“ schaltest du das dunkle Design um. „Beim Start anzeigen“ wählt die Ansicht, die beim Entsperren erscheint, etwa Favoriten oder eine Kategorie.",
                    "Unter „Tresorsicherheit“ kannst du die Sperre bei Inaktivität einschalten und die Zeit einstellen. Sie ist anfangs ausgeschaltet. Unter „Zwischenablage“ stellst du die Löschfrist für von Samabhash kopierte, unveränderte Inhalte ein. Die Vorgabe sind drei Minuten. Beim Beenden zu leeren ist separat einstellbar.",
                    "In „Tresorsicherungen“ legst du Ort und Anzahl der Sicherungen fest. In „Browser“ wählst du den Browser für Weblinks und richtest die Erweiterung ein. „Windows-Explorer“ registriert die Dateitypen. „Programmordner“ zeigt dir die Pfade für Einstellungen und Vorlagen."
                ]),
                new("Eine Tresordatei beim Programmstart öffnen",
                [
                    "Die Option ist anfangs ausgeschaltet. Der Hinweis „ACHTUNG – SEHR UNSICHER“ erklärt das Risiko. Wer dein entsperrtes Windows-Konto benutzt, kann den Tresor ohne Nachfrage öffnen, wenn eine benötigte Schlüsseldatei erreichbar ist. Programme in deinem Konto können auch auf das gespeicherte Masterpasswort zugreifen.",
                    "Aktiviere in der Karte „Automatische Anmeldung“ die Option zum Öffnen beim Programmstart. Wähle die Tresordatei und bei Bedarf ihre Schlüsseldatei. Gib das Masterpasswort ein und klicke auf „Speichern“. Samabhash prüft die Angaben.",
                    "Windows schützt das Masterpasswort für dein Benutzerkonto. Der Pfad der Schlüsseldatei wird gespeichert. Ist die Datei beim Start nicht erreichbar, bleibt der Tresor geschlossen. Öffne ihn manuell, wenn dir die Datei wieder vorliegt.",
                    "Entferne zum Abschalten den Haken und speichere. Samabhash löscht danach die gespeicherte Anmeldung aus den Einstellungen. Wenn du das Masterpasswort oder den Tresorschutz änderst, richte die Option bei Bedarf erneut ein."
                ],
                new Screenshot("automatische-anmeldung.webp", "Die Karte zeigt die Warnung und die Auswahl für Tresordatei, Schlüsseldatei und Masterpasswort.")),
                new("Programmstart und Tresoröffnung einstellen",
                [
                    "„Samabhash mit Windows starten“ in der Karte „Windows-Start und Infobereich“ startet das Programm bei der Windows-Anmeldung. Wenn du zusätzlich den Infobereich einschaltest, kann Samabhash zunächst im Hintergrund bleiben.",
                    "„Automatische Anmeldung“ öffnet eine eingestellte Tresordatei beim Programmstart. Mit „Tresor schließen“ kannst du sie wieder sperren. Eine im Explorer ausdrücklich ausgewählte Tresordatei hat beim Start Vorrang."
                ])
            ],
            "einstellungen.webp",
            "Über die Karten findest du die passenden Optionen schnell wieder."),

        new(
            HelpTopic.Portable,
            "Portable Nutzung und Windows Hello",
            "Samabhash kann direkt aus einem Ordner auf dem PC oder USB-Stick gestartet werden.",
            [
                new("Das Programm mitnehmen",
                [
                    "Schließe Samabhash und kopiere den Programmordner mitsamt „Einstellungen“ und „Vorlagen“. Wenn dein Tresor außerhalb des Ordners liegt, nimm ihn separat mit oder öffne ihn am bisherigen Cloud-Speicherort.",
                    "Starte Samabhash.exe im kopierten Ordner. Zeigt der gespeicherte Tresorpfad noch auf den alten Rechner, wähle die Datei neu aus.",
                    "Auf einem anderen Rechner oder Windows-Konto musst du die Cloud üblicherweise neu verbinden. Windows Hello wird ebenfalls je Rechner und Konto eingerichtet."
                ]),
                new("Mit Windows starten und im Infobereich anzeigen",
                [
                    "Unter „Beim Start anzeigen“ wählst du, welche Ansicht nach dem Entsperren erscheint. Die Kategorien des offenen Tresors stehen dort ebenfalls zur Wahl.",
                    "Öffne „Einstellungen → Allgemein“. Aktiviere „Samabhash mit Windows starten“ und speichere, um das Programm bei deiner nächsten Windows-Anmeldung zu starten. Die Einstellung gilt für dein Windows-Konto und den aktuellen Programmordner.",
                    "Aktiviere zusätzlich „Samabhash im Infobereich anzeigen“, damit das Fenster beim Windows-Start verborgen bleibt. Die Infobereich-Option funktioniert auch ohne Autostart. Beim Minimieren läuft Samabhash im Infobereich weiter.",
                    "Aktiviere „Beim Schließen im Infobereich weiterlaufen“, damit das Fenster beim Klick auf × minimiert wird. Über „Datei → Beenden“ oder „Beenden“ am Infobereichssymbol schließt du Samabhash vollständig.",
                    "Klicke auf das Samabhash-Symbol im Infobereich, um das Fenster zu öffnen. Siehst du das Symbol gerade nicht, öffne in der Taskleiste den Pfeil für ausgeblendete Symbole. Per Rechtsklick findest du „Beenden“.",
                    "Auch eine Verknüpfung öffnet das vorhandene Fenster derselben Samabhash-Ausgabe. Wählst du im Explorer einen anderen Tresor, übernimmt Samabhash die Datei, sobald du den aktuellen Tresor geschlossen hast.",
                    "Per Rechtsklick auf das Samabhash-Symbol kannst du „Geöffnetes Fenster in der Taskleiste anzeigen“ ein- oder ausschalten. Beim Minimieren läuft das Programm im Infobereich weiter. Wenn du es dauerhaft anheften möchtest, öffne das Fenster und wähle per Rechtsklick auf das Samabhash-Symbol in der Windows-Taskleiste „An Taskleiste anheften“.",
                    "Richte den Autostart erneut ein, wenn du den portablen Ordner verschiebst und weiterhin mit Windows starten möchtest."
                ]),
                new("Optional Windows Hello einrichten",
                [
                    "Richte Windows Hello in Windows unter „Einstellungen → Konten → Anmeldeoptionen“ ein. Wähle dann deinen Tresor in Samabhash.",
                    "Aktiviere „Windows Hello für diesen Tresor einrichten“ und öffne den Tresor einmal mit dem Masterpasswort. Bestätige die Windows-Abfrage, falls sie erscheint.",
                    "Wähle beim nächsten Öffnen „Mit Windows Hello öffnen“. Eine eingerichtete .pvkey-Datei bleibt erforderlich. Bewahre das Masterpasswort für einen anderen PC und zur Wiederherstellung auf."
                ]),
                new("Tresor und Schlüsseldatei im Explorer öffnen",
                [
                    "Öffne „Einstellungen → Allgemein“ und klicke bei „Windows-Explorer“ auf „Dateitypen registrieren“.",
                    "Klicke im Explorer mit der rechten Maustaste auf eine .pvault- oder .pvkey-Datei. Wähle bei Bedarf „Weitere Optionen anzeigen“ und dann „Mit Samabhash öffnen“."
                ]),
                new("Design und Zwischenablage",
                [
                    "Ändere das Design oben rechts im Hauptfenster oder über „Dunkles Design verwenden“ unter „Einstellungen → Allgemein“.",
                    "Unter „Zwischenablage“ stellst du die Frist in ganzen Minuten ein. Die Vorgabe sind drei Minuten. Du kannst auch wählen, ob Samabhash beim Beenden aufräumt. Die Einstellung gilt für Inhalte, die du in Samabhash kopiert hast und die noch unverändert in der Zwischenablage stehen."
                ])
            ]),

        new(
            HelpTopic.Updates,
            "Samabhash aktualisieren",
            "Samabhash verwendet ein signiertes Updateangebot von updates.example. Die installierte und die portable Ausgabe können aus dem Programm heraus aktualisiert werden.",
            [
                new("Manuell prüfen oder Startprüfung einschalten",
                [
                    "Öffne „Hilfe → Nach Updates suchen“. Samabhash zeigt deine aktuelle Version an und sucht nach einer neueren Veröffentlichung.",
                    "Die Suche beim Start ist standardmäßig aktiv. Findet Samabhash eine neuere Version, öffnet sich vor dem Tresor ein Fenster mit „Update installieren“ und „Später“. Die Einstellung „Beim Start nach Updates suchen“ findest du im Updatefenster."
                ]),
                new("Installierte oder portable Ausgabe im Programm aktualisieren",
                [
                    "Öffne das Updatefenster und wähle „Update installieren“ oder „Portable Ausgabe aktualisieren“, wenn die Schaltfläche angezeigt wird.",
                    "Samabhash lädt das Update, prüft die SHA-256-Prüfsumme und schließt anschließend das Programm. Wenn ein Eintrag noch nicht gespeichert ist, kannst du speichern, verwerfen oder das Schließen abbrechen.",
                    "Das Windows-Setup aktualisiert die Programmdateien im bisherigen Ordner und startet Samabhash erneut. Auch die portable Ausgabe wird in ihrem bisherigen Ordner aktualisiert und behält ihre portable Nutzung."
                ]),
                new("Setup oder ZIP manuell verwenden",
                [
                    "Wähle im Updatefenster alternativ „Windows-Setup herunterladen“ oder „Portables ZIP herunterladen“. Beide Downloads werden vor dem Speichern geprüft.",
                    "Beende Samabhash. Starte für die installierte Ausgabe das neue Setup. Entpacke für die portable Ausgabe das neue ZIP über den bestehenden Programmordner, wenn du dessen Einstellungen und Vorlagen weiterverwenden möchtest.",
                    "Aktualisiere alle verwendeten Rechner, bevor du das Masterpasswort wechselst oder einen Tresor mit gespeichertem Schlüsseldateipfad verwendest."
                ])
            ]),

        new(
            HelpTopic.Backups,
            "Sichern und Wiederherstellen",
            "Wähle den Weg danach, ob ein Eintrag gelöscht oder geändert wurde oder ob du einen älteren Tresorstand brauchst.",
            [
                new("Anzahl und Ordner der Sicherungen einstellen",
                [
                    "Öffne „Einstellungen → Allgemein… → Tresorsicherungen“. Lege fest, wie viele Stände Samabhash je Tresor im gewählten Ordner behält. Standardmäßig sind es zwölf. Wenn ein neuer Stand gesichert wird, entfernt Samabhash dort ältere Stände über der eingestellten Anzahl.",
                    "Mit „Ordner auswählen…“ wählst du einen anderen Speicherort. Samabhash legt dort die nächsten verschlüsselten Sicherungen ab. Bisherige Stände bleiben in ihrem ursprünglichen Ordner. Wähle diesen Ordner erneut, um seine Stände in der Sicherungsliste zu sehen.",
                    "Mit „Standardordner verwenden“ wechselst du zum Ordner „Sicherungen“ neben dem Programm zurück. „Datei → Sicherungen…“ zeigt den aktuell verwendeten Ordner und bietet „Jetzt sichern“ für den geöffneten Tresor."
                ],
                new Screenshot("sicherungsordner.webp", "Unter Tresorsicherungen stellst du die Anzahl und den Ordner ein.")),
                new("Masterpasswort des Tresors ändern",
                [
                    "Öffne den Tresor und wähle „Einstellungen → Masterpasswort ändern…“. Gib zuerst das bisherige Masterpasswort und anschließend zweimal das neue ein. Eine bisher verwendete Schlüsseldatei bleibt für diesen Tresor erforderlich.",
                    "Mit dem Augensymbol neben einem Feld blendest du das jeweilige Passwort ein und wieder aus.",
                    "Zum Öffnen des aktualisierten Tresors brauchst du das neue Masterpasswort und eine Samabhash-Ausgabe mit der Funktion zum Passwortwechsel. Vorhandene Sicherungen öffnen sich weiterhin mit dem jeweils damaligen Masterpasswort. Das gilt auch für die verschlüsselte Sicherung, die Samabhash direkt vor dem Wechsel anlegt.",
                    "Markiere eine solche Sicherung unter „Datei → Sicherungen…“, klicke auf „Sicherung ansehen…“ und dann auf „Als Tresorkopie öffnen…“. Gib beim Öffnen der Kopie das damalige Masterpasswort und bei Bedarf die zugehörige Schlüsseldatei an. Richte eine bisherige Windows-Hello-Anmeldung beim nächsten Öffnen des aktuellen Tresors erneut ein."
                ],
                new Screenshot("masterpasswort-aendern.webp", "Mit den drei Augensymbolen blendest du das jeweilige Masterpasswort ein und wieder aus.")),
                new("Einem vorhandenen Tresor eine Schlüsseldatei hinzufügen",
                [
                    "Öffne den Tresor und wähle „Einstellungen → Schlüsseldatei hinzufügen…“. Gib dein aktuelles Masterpasswort ein und wähle einen Speicherort für die neue .pvkey-Datei. Bewahre eine Kopie davon getrennt vom Tresor auf.",
                    "Zum nächsten Öffnen brauchst du dein Masterpasswort und die Schlüsseldatei. Ältere Sicherungen öffnen sich mit den Zugangsdaten, die bei ihrer Erstellung galten. Richte bei Bedarf Windows Hello erneut ein.",
                    "Beim Speichern schreibt Samabhash den zuletzt verwendeten Schlüsseldateipfad als lesbaren Hinweis in die Tresordatei. Wenn du eine lokale Tresordatei auswählst, übernimmt die Anmeldemaske diesen Pfad. Einen noch nicht bekannten Pfad bestätigst du vor dem ersten Zugriff.",
                    "Wenn die Schlüsseldatei inzwischen woanders liegt, wähle sie unter „Datei auswählen…“ am neuen Ort aus. Samabhash merkt sich den erfolgreichen Pfad am Gerät und übernimmt ihn beim nächsten Speichern in die Tresordatei. Verwende eine Samabhash-Ausgabe mit Unterstützung für den gespeicherten Pfad, um die so gespeicherte Tresordatei auf einem anderen Gerät zu öffnen."
                ],
                new Screenshot("schluessel-hinzufuegen.webp", "Gib das bisherige Masterpasswort ein und wähle dann den Speicherort der Schlüsseldatei.")),
                new("Gelöschten Eintrag zurückholen",
                [
                    "Öffne den betreffenden Tresor und wähle „Datei → Papierkorb…“. Markiere den Eintrag und klicke auf „Wiederherstellen“.",
                    "Suche ihn jetzt wieder in „Alle Einträge“. Bereits endgültig gelöschte Einträge können noch in älteren Sicherungen enthalten sein."
                ],
                new Screenshot("papierkorb.webp", "Ein gelöschter Beispieleintrag im Papierkorb.")),
                new("Ein älteres Passwort oder einen Eintrag zurückholen",
                [
                    "Markiere den Eintrag im Tresor und öffne „Eintrag → Eintragsverlauf…“. Wähle den Eintrag mit dem passenden Datum.",
                    "Klicke auf „Wiederherstellen“ für den ganzen Eintrag. Wenn du nur einen früheren Passwortwert brauchst, wähle das passende Passwortfeld und dann „Nur Passwort übernehmen“."
                ],
                new Screenshot("eintragsverlauf.webp", "Der Eintragsverlauf zeigt frühere Stände mit Datum und Uhrzeit.")),
                new("Eine verschlüsselte Sicherung ansehen",
                [
                    "Öffne „Datei → Sicherungen…“. Über „Jetzt sichern“ speicherst du den aktuellen Stand. Dort findest du auch die automatisch gesicherten früheren Stände.",
                    "Markiere das gewünschte Datum und wähle „Sicherung ansehen…“. Wähle dort einen Eintrag und „Eintrag als Kopie übernehmen“, um ihn als neuen Eintrag in den aktuellen Tresor zu übernehmen.",
                    "Über „Als Tresorkopie öffnen…“ speicherst du die gesamte Sicherung als eigene .pvault-Datei. Gib ihr einen neuen Namen und schließe danach den aktuellen Tresor. Samabhash trägt die Kopie in der Öffnen-Ansicht ein."
                ]),
                new("Eine Sicherung mit früheren Zugangsdaten öffnen",
                [
                    "Markiere unter „Datei → Sicherungen…“ den älteren Stand und klicke auf „Sicherung ansehen…“. Wähle im Dialog „Ältere Sicherung öffnen“ die Aktion „Als Tresorkopie öffnen…“ und vergib einen eigenen Dateinamen.",
                    "Öffne die Kopie mit dem Masterpasswort und gegebenenfalls der Schlüsseldatei, die zur Zeit dieser Sicherung galten. Eine Sicherung aus der Zeit vor dem Hinzufügen einer Schlüsseldatei öffnest du mit dem damals verwendeten Masterpasswort."
                ],
                new Screenshot("sicherungen.webp", "Im Sicherungsfenster stehen verschlüsselte Kopien mit Datum und Uhrzeit."))
            ]),

        new(
            HelpTopic.ImportExport,
            "Import und Export",
            "CSV-Dateien eignen sich für den Wechsel aus einer anderen Anwendung. Samabhash kann Einträge auch als XML oder PDF ausgeben.",
            [
                new("CSV-Datei importieren",
                [
                    "Öffne den Zieltresor und wähle „Datei → CSV importieren…“. Wähle die CSV-Datei mit den gespeicherten Einträgen.",
                    "Ordne die Spalten in der Vorschau zu. Weise etwa die Spalte mit den Passwörtern dem Feld „Passwort“ zu. Wähle „Überspringen“ für eine Spalte, die du nicht übernehmen willst.",
                    "Prüfe die Vorschau. Lass „Mögliche Duplikate ebenfalls importieren“ frei, wenn vorhandene Zugänge übersprungen werden sollen. Klicke danach auf „Importieren“."
                ]),
                new("Einträge exportieren",
                [
                    "Öffne „Datei → Einträge exportieren…“. Wähle XML, CSV oder PDF und ob alle oder nur die angezeigten Einträge exportiert werden.",
                    "Prüfe, ob verdeckte Felder oder Notizen mit in die Datei sollen. Klicke auf „Speicherort auswählen…“ und wähle Zielordner und Dateinamen.",
                    "Eine Exportdatei lässt sich ohne Masterpasswort lesen. Bewahre sie nur dort auf, wo sie vor fremdem Zugriff geschützt ist."
                ],
                new Screenshot("export.webp", "Der Exportdialog zeigt die Auswahl für Format, Umfang und verdeckte Werte."))
            ]),

        new(
            HelpTopic.Browser,
            "Browser-Erweiterung",
            "Die Erweiterung kann Zugangsdaten auf der passenden Website ausfüllen. Der Tresor muss dafür geöffnet sein.",
            [
                new("Die Erweiterung in Samabhash vorbereiten",
                [
                    "Öffne „Einstellungen → Allgemein“, aktiviere „Ausfüllen im Browser erlauben“ und wähle deinen Browser.",
                    "Klicke auf „Browser-Erweiterung einrichten“. Samabhash öffnet die Erweiterungsseite und kopiert den Pfad zur Erweiterung. Speichere die Einstellungen in Samabhash."
                ],
                new Screenshot("browser-samabhash.webp", "Browser auswählen und die Einrichtung in Samabhash starten.")),
                new("Chrome, Edge und Opera einrichten",
                [
                    "Aktiviere auf der Erweiterungsseite des gewählten Browsers den Entwicklermodus und wähle „Entpackt laden“.",
                    "Wähle den Ordner Browser-Erweiterung aus dem Samabhash-Programmordner. Verwende dafür den Pfad, den Samabhash kopiert hat."
                ]),
                new("Firefox ab Version 140 einrichten",
                [
                    "Öffne auf der Firefox-Seite about:addons den Bereich „Erweiterungen“. Klicke oben auf das Zahnrad und wähle „Add-on aus Datei installieren…“.",
                    "Füge im Dateidialog den kopierten Pfad ein. Die Datei Samabhash-0.6.2-Firefox.xpi liegt im selben Ordner wie Samabhash.exe.",
                    "Klicke auf „Öffnen“ und bestätige mit „Hinzufügen“. Die von Mozilla signierte Erweiterung bleibt nach einem Firefox-Neustart installiert."
                ]),
                new("Ein Login ausfüllen",
                [
                    "Öffne die HTTPS-Anmeldeseite. Prüfe, dass im geöffneten Tresor ein Eintrag vom Typ „Webseite“ mit der passenden Webadresse, dem Benutzernamen und dem Passwort steht.",
                    "Klicke in der Erweiterung auf „Login ausfüllen“. Wechsle bei Bedarf zu Samabhash und prüfe Website und Konto im Bestätigungsfenster.",
                    "Bestätige die Auswahl. Danach prüfst du die ausgefüllten Felder und meldest dich auf der Website an."
                ]),
                new("Wenn kein passender Eintrag gefunden wird",
                [
                    "Prüfe HTTPS, Host und Port der Webadresse im Eintrag. Subdomains zählen als eigene Hosts. Ein Eintrag für www.example.org passt zum Beispiel nicht zu konto.example.org.",
                    "Die Erweiterung füllt das Hauptdokument der aktiven Registerkarte aus. Das Formularziel muss beim selben Protokoll, Host und Port bleiben.",
                    "Wenn du den portablen Ordner verschoben hast, richte die Browser-Erweiterung über die Einstellungen erneut ein, damit der Browser Samabhash am neuen Ort findet."
                ])
            ])
    ];

    /// <summary>
    /// Describes one help page in positional record form. Image and Caption default to null, so
    /// topics without a page-level picture omit both. In the data above they are always given
    /// together or left out together, but the record does not require that. Sections is an array,
    /// so record equality compares it by reference. Two topics with the same text but separately
    /// built section arrays are therefore not equal, and a with-expression copy shares the
    /// original's section array rather than duplicating it.
    /// </summary>
    internal sealed record Topic(
        HelpTopic Id,
        string Title,
        string Summary,
        Section[] Sections,
        string? Image = null,
        string? Caption = null)
    {
        /// <summary>
        /// Replaces the compiler-generated record text, which would list every property, with just
        /// the title. Code that turns a topic into a string then gets something readable. For
        /// example, a list or combo box that shows items through ToString when no data template is
        /// set would show "Tresor wieder öffnen" for the OpenVault entry, rather than the full
        /// member dump.
        /// </summary>
        public override string ToString() => Title;
    }

    /// <summary>
    /// One titled block within a topic. Steps holds the instructions in display order, one sentence
    /// group per array element, and each section above has at least one. Screenshot is optional.
    /// Sections given one carry their own picture and caption, which can exist alongside a
    /// topic-level Image; OpenVault uses both. As with Topic, equality uses the Steps array
    /// reference, not its contents.
    /// </summary>
    internal sealed record Section(
        string Heading,
        string[] Steps,
        Screenshot? Screenshot = null);

    /// <summary>
    /// Pairs a picture with the text shown under it. File is a bare file name such as eintrag.webp,
    /// with no folder. This record holds no path logic and does not check that the file exists, so
    /// a misspelled name is only noticed by whatever code later loads the image.
    /// </summary>
    internal sealed record Screenshot(string File, string Caption);
}
