using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace MirageVoces
{
    // Lo que quiere oir quien está pidiendo
    enum Intent { None, Donde, Oir, Estado, Venir, Presencia, Contesta, Saludo, Llamada }

    /// <summary>
    /// Pure text matching with no state. Parameters named norm are expected to be already run
    /// through Normalize.
    /// </summary>
    internal static class Preguntas
    {
        // Qué clase de pregunta o llamada hay en la frase (ya normalizada en norm)
        internal static Intent Detect(string raw, string norm, Func<string, bool> isName)
        {
            if (string.IsNullOrWhiteSpace(norm)) return Intent.None;
            // Checked on raw because Normalize turns punctuation into spaces, which removes the
            // question marks from norm. raw must be non-null once norm is non-blank.
            bool pregunta = raw.Contains("?") || raw.Contains("¿");
            var words = norm.Split(' ');
            // Utterances of more than 25 words are never treated as a question or a call.
            if (words.Length > 25) return Intent.None;
            if (norm == "alguien" || norm == "alguien ahi") return Intent.Presencia;

            // Patterns are tried in declared order, and the first type that qualifies wins.
            // Padding with spaces lets the boundary class match at the start and end, so a pattern
            // only hits whole words.
            foreach (var (tipo, pats) in Patterns)
                if (pats.Any(p => Regex.IsMatch(" " + norm + " ", @"[^a-z0-9ñ]" + p + @"[^a-z0-9ñ]")))
                {
                    // Estado and Venir count only inside a question or a phrase of at most 8
                    // words. The other types always qualify. A 10-word remark containing "estas
                    // bien" without "?" falls through to the next pattern.
                    bool quiereRespuesta = pregunta || tipo == Intent.Donde || tipo == Intent.Oir
                        || tipo == Intent.Presencia || tipo == Intent.Contesta;
                    if (quiereRespuesta || words.Length <= 8) return tipo;
                }
            // Llamar y callarse: nombre + alguna palabrita de relleno, nada más
            if (!pregunta && words.Length > 8) return Intent.None;
            // nombre becomes true when isName removed at least one word.
            var resto = words.Where(w => !isName(w)).ToList();
            bool nombre = resto.Count < words.Length;
            // All on an empty list is true, so a bare name like "mati" counts as a Llamada.
            bool relleno = resto.All(w => Fillers.Contains(w));
            if (nombre && relleno) return Intent.Llamada;
            // Greetings only count when there is no name and at most three words. Since no name
            // was removed, resto equals words here.
            if (!nombre && words.Length <= 3 && words.Any(w => Greetings.Contains(w)) && resto.All(w => Fillers.Contains(w) || Greetings.Contains(w)))
                return Intent.Saludo;
            return Intent.None;
        }

        // Tipos de frase con los que se puede responder a cada intención
        internal static string[] AnswerTypes(Intent intent) => intent switch
        {
            Intent.Donde => new[] { "aqui", "hola" },
            Intent.Presencia => new[] { "aqui", "si", "hola" },
            Intent.Oir => new[] { "oigo", "si", "aqui" },
            Intent.Estado => new[] { "bien", "si" },
            Intent.Venir => new[] { "voy", "si" },
            Intent.Contesta => new[] { "aqui", "oigo", "hola", "si" },
            Intent.Saludo => new[] { "hola", "aqui" },
            Intent.Llamada => new[] { "aqui", "hola", "si" },
            _ => new string[0],
        };

        // Normaliza para comparar: minúsculas, sin tildes, sin puntuación, espacios sueltos
        internal static string Normalize(string text)
        {
            var sb = new StringBuilder();
            // Null becomes empty. FormD splits accented letters into a base letter plus a
            // combining mark, and the marks are skipped. So "¿Dónde?" becomes "donde", and ñ
            // becomes n.
            foreach (var c in (text ?? "").ToLowerInvariant().Normalize(NormalizationForm.FormD))
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
                sb.Append(char.IsLetterOrDigit(c) ? c : ' ');
            }
            // Collapses the runs of spaces left by punctuation and trims, so words end up
            // separated by exactly one space.
            return Regex.Replace(sb.ToString(), @"\s+", " ").Trim();
        }

        // ¿Aparece la frase entera (normalizada) como palabras sueltas dentro del texto?
        internal static bool ContainsPhrase(string norm, string phrase) =>
            Regex.IsMatch(" " + norm + " ", @"[^a-z0-9ñ]" + Regex.Escape(Normalize(phrase)) + @"[^a-z0-9ñ]");

        // ¿Alguna palabra del texto suena a esta? Vale con pocas letras de diferencia o con el
        // mismo esqueleto fonético; las palabras muy cortas no cuentan.
        internal static bool SoundsLike(string norm, string word)
        {
            word = Normalize(word);
            // Targets with several words or fewer than four letters never match.
            if (word.Contains(' ') || word.Length < 4) return false;
            // One edit is allowed for 4 to 5 letters and two edits for 6 or more, so "bracken"
            // tolerates two.
            int allowed = word.Length >= 6 ? 2 : 1;
            string skeleton = Skeleton(word);
            // The edit-distance route needs the same first letter and a length within one. The
            // phonetic route needs a spoken word of at least four letters and a skeleton of at
            // least three consonants.
            return norm.Split(' ').Any(w => (w.Length > 0 && w[0] == word[0]
                    && Math.Abs(w.Length - word.Length) <= 1 && Distance(w, word) <= allowed)
                || (w.Length >= 4 && skeleton.Length >= 3 && Skeleton(w) == skeleton));
        }

        // Esqueleto fonético del castellano: las letras que se confunden se funden en una sola,
        // y se quitan las vocales y las consonantes repetidas.
        internal static string Skeleton(string w)
        {
            // "qu" and "ck" are rewritten before single c and q. Example: "bracken" becomes
            // "braken", then "brkn" once the vowels are dropped.
            string s = w
                .Replace("qu", "k").Replace("ck", "k").Replace("c", "k").Replace("q", "k")
                .Replace("l", "r").Replace("v", "b").Replace("z", "s").Replace("h", "").Replace("y", "i");
            var sb = new StringBuilder();
            // Vowels are dropped before the repeat check, so consonants separated only by vowels
            // also merge: "papa" gives "p".
            foreach (char c in s)
                if ("aeiou".IndexOf(c) < 0 && (sb.Length == 0 || sb[sb.Length - 1] != c))
                    sb.Append(c);
            return sb.ToString();
        }

        internal static bool IsTestPhrase(string norm)
        {
            var words = norm.Split(' ').Where(w => w.Length > 0).ToArray();
            // Only 3 to 6 words can form the test phrase. Example: "activar prueba de voces" has
            // activar at 0 and voces at 3, with a word between them and voces among the last two
            // words, so it matches.
            if (words.Length < 3 || words.Length > 6) return false;
            // The start is the first word resembling "activar", either by its prefix or within two
            // edits for words of six letters or more.
            int end = Array.FindIndex(words, w => w.StartsWith("activ") || w.StartsWith("aktiv")
                                                || (w.Length >= 6 && Distance(w, "activar") <= 2));
            // La última de "pruebas de voces" (alguna vez sólo "voz")
            int prueba = Array.FindLastIndex(words, w => w == "voces" || w == "boces" || w == "voses" || w == "voz" || w == "boz");
            // Al final a lo sumo una palabra más
            return end >= 0 && prueba > end + 1 && prueba >= words.Length - 2;
        }

        // ¿La palabra dicha es el nombre, o (con cuatro letras o más) uno empieza por el otro?
        internal static bool WordMatchesName(string spoken, string name) =>
            spoken.Length >= 3 && (spoken == name
                || (spoken.Length >= 4 && name.Length >= 4 && (spoken.StartsWith(name) || name.StartsWith(spoken))));

        // "que venga el bracken": las palabras largas de la frase de invocar, en orden y aunque
        // lleguen algo trabucadas, y el nombre del monstruo en las tres palabras siguientes.
        internal static bool IsSummon(string norm, string trigger, string monster)
        {
            // Empty entries are dropped, so doubled spaces cannot shift positions.
            var words = norm.Split(' ').Where(w => w.Length > 0).ToArray();
            // If no trigger word has four letters, the loop is skipped and the monster is looked
            // for in the first three words.
            var trig = Normalize(trigger).Split(' ').Where(w => w.Length >= 4).ToArray();
            monster = Normalize(monster);
            int pos = 0;
            foreach (string t in trig)
            {
                // A word matches a trigger word if it is equal, or has four or more letters and is
                // within one edit, or has the same skeleton. Any other word is skipped.
                while (pos < words.Length && words[pos] != t
                       && (words[pos].Length < 4 || Distance(words[pos], t) > 1)
                       && Skeleton(words[pos]) != Skeleton(t)) pos++;
                // Running out of words before every trigger word is found means there is no
                // summon.
                if (pos >= words.Length) return false;
                // The next search starts after the match, so trigger words must appear in order.
                pos++;
            }
            // El monstruo justo detrás, con un par de huecos de margen; cuenta sonar parecido
            int n = monster.Split(' ').Length;
            // The monster may start at most two words after the trigger. Multi-word names need an
            // exact match, because SoundsLike rejects anything containing a space.
            for (int i = pos; i < words.Length && i < pos + 3; i++)
                if (string.Join(" ", words.Skip(i).Take(n)) == monster || SoundsLike(words[i], monster)) return true;
            return false;
        }

        /// <summary>
        /// Levenshtein distance, where insert, delete and substitute each cost one. It builds a
        /// full (a+1)×(b+1) table.
        /// </summary>
        static int Distance(string a, string b)
        {
            var d = new int[a.Length + 1, b.Length + 1];
            for (int i = 0; i <= a.Length; i++) d[i, 0] = i;
            for (int j = 0; j <= b.Length; j++) d[0, j] = j;
            for (int i = 1; i <= a.Length; i++)
                for (int j = 1; j <= b.Length; j++)
                    d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1),
                        d[i - 1, j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
            return d[a.Length, b.Length];
        }

        // Preguntas a las que les hace falta responder (en normalizado), con qué tipo le buscan
        static readonly (Intent, string[])[] Patterns =
        {
            (Intent.Donde, new[]
            {   "donde (\\w+ ){0,2}(estas|estais|andas|andais|te has metido|os habeis metido|te metes|os meteis)",
            }),
            (Intent.Oir, new[]
            {   "(me|nos) (oyes|ois|oye|escuchas|escuchais|escucha|copias|copiais|recibes|recibis)",
                "se (me|nos) (oye|escucha)",
            }),
            (Intent.Estado, new[]
            {   "(estas|estais|sigues|seguis) (bien|vivos?|herid[oa]s?)",
                "(estas|has) muert[oa]",
                "te has muerto",
                "te ha pasado algo",
                "que te ha pasado",
                "todo bien",
                "que tal estas",
            }),
            (Intent.Venir, new[]
            {   "(ya )?(vienes|venis|vuelves|volveis)",
                "(te|os) (vienes|venis)",
                "(vas|vais) a venir",
                "me (sigues|seguis)",
            }),
            (Intent.Presencia, new[]
            {   "hay alguien",
                "alguien (ahi|ahy|aqui|por ahi)",
                "(estas|estais|sigues|seguis) (ahi|por ahi|por aqui|ahy)",
                "quien (anda|esta|hay)( ahi)?",
                "eres tu",
                "sois vosotros",
            }),
            (Intent.Contesta, new[]
            {   "contesta(d|me)?",
                "responde(d|me)?",
                "di algo",
                "decid algo",
            }),
        };

        // Saludos sueltos
        static readonly string[] Greetings = { "hola", "hey", "ey", "buenas", "eh", "oye", "oi", "hello" };

        // Lo único que se toleran entre el nombre y el relleno de una llamada corta ("Mati eh oye")
        static readonly string[] Fillers = { "eh", "oye", "ey", "hey", "tio", "tia", "hola", "a", "y", "que", "pero", "chicos", "chavales" };
    }
}
