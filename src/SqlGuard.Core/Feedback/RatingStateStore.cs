using System;
using System.IO;
using System.Text.Json;
using System.Threading;

namespace SqlGuard.Core.Feedback
{
    /// <summary>
    /// Legge e scrive lo stato del prompt di voto. %APPDATA%\SqlGuard\rating.json.
    ///
    /// Scrittura atomica su file temporaneo poi File.Replace: un write a metà produrrebbe
    /// un file troncato da cui l'intera finestra di 21 giorni ripartirebbe da zero.
    ///
    /// Istanze separate di SSMS tengono ognuna la propria copia in memoria: il conteggio
    /// è indicativo; perdere un incremento non ripristina un prompt già dato.
    /// </summary>
    public class RatingStateStore
    {
        /// <summary>Una lettura nel mezzo di una scrittura rientra in pochi millisecondi.</summary>
        private static readonly TimeSpan ReadRetryDelay = TimeSpan.FromMilliseconds(50);
        /// <summary>
        /// Five attempts with 50 ms between them, so a read gives up after about 200 ms of waiting.
        /// </summary>
        private const int ReadAttempts = 5;

        public static string DefaultPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "SqlGuard", "rating.json");

        private readonly string _filePath;

        public RatingStateStore(string filePath)
        {
            _filePath = filePath;
        }

        public RatingState Load()
        {
            // The success flag is dropped: a failed read gives the same empty state as a missing
            // file, so callers that save should go through Update.
            TryLoad(out var state);
            return state;
        }

        /// <summary>
        /// Legge il file con pochi tentativi ravvicinati. Se comunque non riesce, restituisce
        /// <c>false</c> invece di fare finta di aver letto un file vuoto: confondere "non ho
        /// potuto leggere" con "non c'è ancora niente" ripartirebbe dalla prima installazione
        /// e riaprirebbe una richiesta di voto già chiusa.
        /// </summary>
        private bool TryLoad(out RatingState state)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    if (!File.Exists(_filePath))
                    {
                        // A missing file is a genuine first run, so an empty state here reports
                        // success.
                        state = new RatingState();
                        return true;
                    }

                    var raw = File.ReadAllText(_filePath);
                    try
                    {
                        // JSON "null" deserialises to null and is treated like an empty state.
                        state = JsonSerializer.Deserialize<RatingState>(raw) ?? new RatingState();
                    }
                    catch (Exception)
                    {
                        // File davvero illeggibile: qui resettare è la scelta giusta, è un
                        // contenuto sbagliato e non un problema di accesso in quel momento.
                        state = new RatingState();
                    }

                    return true;
                }
                catch (Exception) when (attempt < ReadAttempts)
                {
                    // Probabilmente un'altra istanza sta rimpiazzando il file nell'istante
                    // esatto della lettura: un attimo di attesa e un nuovo tentativo.
                    Thread.Sleep(ReadRetryDelay);
                }
                catch (Exception)
                {
                    // Lettura non riuscita: lo stato vuoto non va salvato, altrimenti
                    // cancellerebbe firstSeenUtc e contatori validi.
                    state = new RatingState();
                    return false;
                }
            }
        }

        /// <summary>
        /// Salvataggio atomico: scrittura su file temporaneo nella stessa directory,
        /// poi File.Replace. Un crash o un kill di SSMS nel mezzo non lascia mai un
        /// rating.json a metà.
        /// </summary>
        public void Save(RatingState state)
        {
            var dir = Path.GetDirectoryName(_filePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            // A random suffix keeps two instances saving at once from sharing a temp file.
            var tempPath = _filePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(tempPath, JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }));

                // The exists check and the replace are not atomic; if another instance creates the
                // file in between, Move throws and the exception reaches the caller.
                if (File.Exists(_filePath))
                {
                    // File.Replace non richiede di cancellare il destinatario a mano
                    // (che lascerebbe una finestra senza file).
                    File.Replace(tempPath, _filePath, destinationBackupFileName: null);
                }
                else
                {
                    File.Move(tempPath, _filePath);
                }
            }
            finally
            {
                // Se Replace/Move è fallito, non lasciamo tempFile sparsi nelle appdata.
                try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
            }
        }

        /// <summary>
        /// Rilegge lo stato su disco, applica la modifica e salva: una istanza non sovrascrive
        /// con una copia vecchia quello che un'altra ha già scritto.
        /// </summary>
        public RatingState Update(Action<RatingState> change)
        {
            var loaded = TryLoad(out var fresh);
            // The change is applied even when the read failed, so the caller still gets the
            // updated object in memory.
            change(fresh);

            // Se la lettura non è riuscita non si salva: uno stato vuoto cancellerebbe quello valido.
            if (!loaded) return fresh;
            // Save errors are swallowed; the returned state may not be on disk.
            try { Save(fresh); } catch (Exception) { }

            return fresh;
        }
    }
}
