// Stand-in for the FenveTra API (not the product's server): the text work of the assistant area —
// reading a stored file as text, cutting it into passages, the word search of the knowledge base,
// counting tokens, and the stand-in of the language model: a deterministic transformation of the
// message (its key words, figures and main sentences, the attachments read and the knowledge
// passages found), never a fixed answer.
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace FenveTra.Api.State;

/// <summary>One passage found by the knowledge search (<see cref="Passage"/> is 1-based).</summary>
public sealed record KnowledgeHit(KnowledgeDocument Document, int Passage, double Score, string Excerpt);

/// <summary>A file handed to the chat as an attachment, with the text read from it (null: not readable).</summary>
public sealed record ChatAttachmentText(string Name, long Size, string? Text);

public static partial class AssistantText
{
    public const int MaxPassageLength = 500;
    public const int MaxSearchResults = 5;

    /// <summary>Extensions whose content is read as plain UTF-8 text.</summary>
    private static readonly HashSet<string> PlainTextExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".md", ".markdown", ".csv", ".tsv", ".json", ".yaml", ".yml", ".log",
    };

    /// <summary>Extensions whose markup is removed before indexing.</summary>
    private static readonly HashSet<string> MarkupExtensions = new(StringComparer.OrdinalIgnoreCase) { ".html", ".htm", ".xml" };

    /// <summary>The indexable types and their size limits, as the desktop client announces them.</summary>
    public static bool IsIndexable(string name) =>
        IsPdf(name) || PlainTextExtensions.Contains(Path.GetExtension(name)) || MarkupExtensions.Contains(Path.GetExtension(name));

    public static long MaxIndexableBytes(string name) => IsPdf(name) ? 2L * 1024 * 1024 : 128L * 1024;

    public static bool IsPdf(string name) => string.Equals(Path.GetExtension(name), ".pdf", StringComparison.OrdinalIgnoreCase);

    private static readonly HashSet<string> StopWords = new(StringComparer.Ordinal)
    {
        "le", "la", "les", "un", "une", "des", "de", "du", "d", "l", "et", "ou", "en", "a", "au", "aux", "ce", "ces",
        "cet", "cette", "est", "sont", "etre", "pour", "par", "sur", "dans", "avec", "sans", "que", "qui", "quoi",
        "dont", "ou", "ne", "pas", "plus", "moins", "se", "sa", "son", "ses", "leur", "leurs", "nous", "vous", "ils",
        "elles", "je", "tu", "il", "elle", "on", "me", "te", "mon", "ma", "mes", "ton", "ta", "tes", "notre", "nos",
        "votre", "vos", "y", "ai", "as", "avons", "avez", "ont", "ete", "fait", "faire", "peux", "peut", "pouvez",
        "pourrais", "pourriez", "merci", "bonjour", "svp", "stp", "comment", "quel", "quelle", "quels", "quelles",
        "ca", "cela", "ceci", "tout", "tous", "toute", "toutes", "tres", "bien", "aussi", "comme", "mais", "donc",
        "car", "si", "alors", "entre", "chez", "vers", "lors", "apres", "avant", "depuis", "qu", "c", "j", "n", "s",
        "m", "t", "the", "and", "of", "to", "is", "in", "for", "it", "this", "that", "sur", "afin", "doit", "dois",
        "faut", "veux", "voudrais", "aimerais", "moi", "lui", "eux", "mettre", "donner", "dire", "avoir", "quand",
        "combien", "pourquoi", "voici", "voila", "ainsi", "chaque", "meme", "autre", "autres", "etc",
    };

    [GeneratedRegex(@"[\p{L}\p{M}]+(?:['’-][\p{L}\p{M}]+)*|\p{N}+(?:[.,]\p{N}+)*")]
    private static partial Regex WordPattern();

    [GeneratedRegex(@"[\p{L}\p{M}\p{N}]+|[^\s\p{L}\p{M}\p{N}]")]
    private static partial Regex TokenPattern();

    [GeneratedRegex(@"(?<=[.!?…])\s+|\n+")]
    private static partial Regex SentenceBreak();

    [GeneratedRegex(@"\b\d{1,3}(?:[  .]\d{3})*(?:,\d+)?\s?(?:%|€|k€|M€|euros?|EUR|jours?|heures?|h|semaines?|mois|ans?|kg|km|Ko|Mo|pages?|janvier|février|mars|avril|mai|juin|juillet|août|septembre|octobre|novembre|décembre)?|\b\d+(?:[.,]\d+)?\s?(?:%|€|k€|euros?|EUR|jours?|heures?|h|semaines?|mois|ans?)?",
        RegexOptions.IgnoreCase)]
    private static partial Regex FigurePattern();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();

    [GeneratedRegex(@"@[\p{L}\p{M}\p{N}_-]+")]
    private static partial Regex MentionPattern();

    // ---------------------------------------------------------------- words and tokens

    /// <summary>Lower case without accents, so "Échéance" and "echeance" match.</summary>
    public static string Normalize(string text)
    {
        var decomposed = text.Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(decomposed.Length);
        foreach (var c in decomposed)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) builder.Append(char.ToLowerInvariant(c));
        return builder.ToString().Normalize(NormalizationForm.FormC).Replace('’', '\'');
    }

    /// <summary>The words of a text with their position, each also normalised.</summary>
    public static IEnumerable<(string Original, string Normalized, int Index)> Words(string text)
    {
        foreach (Match match in WordPattern().Matches(text))
        {
            var normalized = Normalize(match.Value);
            // "l'échéance" → "echeance": the elided article is dropped.
            var apostrophe = normalized.IndexOf('\'');
            if (apostrophe is > 0 and <= 2) normalized = normalized[(apostrophe + 1)..];
            yield return (match.Value, normalized, match.Index);
        }
    }

    private static bool IsKeyword(string normalized) =>
        normalized.Length >= 3
        && !normalized.All(char.IsDigit)
        // "peux-tu", "est-ce": a hyphenated word made only of common words is not a key word.
        && !normalized.Split('-', '\'').All(StopWords.Contains);

    /// <summary>
    /// The key words of a text, most frequent first (ties: longer, then earlier), each in the
    /// form it first had in the text.
    /// </summary>
    public static List<string> KeyWords(string text, int max)
    {
        var stats = new Dictionary<string, (string Display, int Count, int First)>(StringComparer.Ordinal);
        var position = 0;
        foreach (var word in Words(text))
        {
            position++;
            if (!IsKeyword(word.Normalized)) continue;
            stats[word.Normalized] = stats.TryGetValue(word.Normalized, out var known)
                ? known with { Count = known.Count + 1 }
                : (word.Original.Contains('\'') || word.Original.Contains('’') ? word.Original[(word.Original.IndexOfAny(['\'', '’']) + 1)..] : word.Original, 1, position);
        }
        return stats.Values
            .OrderByDescending(s => s.Count)
            .ThenByDescending(s => s.Display.Length)
            .ThenBy(s => s.First)
            .Take(max)
            .Select(s => s.Display)
            .ToList();
    }

    /// <summary>
    /// Tokens counted from the text as a model tokenizer would roughly cut it: each punctuation
    /// mark is one token, each word one token per started group of four characters.
    /// </summary>
    public static long CountTokens(string? text)
    {
        if (string.IsNullOrEmpty(text)) return 0;
        long tokens = 0;
        foreach (Match match in TokenPattern().Matches(text))
            tokens += Math.Max(1, (match.Length + 3) / 4);
        return tokens;
    }

    public static string Collapse(string text) => Spaces().Replace(text, " ").Trim();

    public static string Shorten(string text, int max)
    {
        text = Collapse(text);
        if (text.Length <= max) return text;
        var cut = text.LastIndexOf(' ', max);
        return text[..(cut > max / 2 ? cut : max)].TrimEnd(',', ';', ':') + "…";
    }

    // ---------------------------------------------------------------- reading files

    /// <summary>
    /// The text of a stored file: plain UTF-8 for the text types, without markup for HTML/XML, the
    /// text operators of the page streams for a PDF. Null with a reason when nothing can be read.
    /// </summary>
    public static string? ExtractText(string name, byte[] bytes, out string? problem)
    {
        problem = null;
        string? text;
        if (IsPdf(name))
        {
            text = ExtractPdfText(bytes);
            if (string.IsNullOrWhiteSpace(text) || text.Count(char.IsLetter) < 20)
            {
                problem = "Aucun texte lisible dans ce PDF : ce serveur ne lit que les PDF contenant du texte (pas les scans).";
                return null;
            }
        }
        else
        {
            try
            {
                text = new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF');
            }
            catch (DecoderFallbackException)
            {
                problem = "Le fichier n’est pas un texte UTF-8 lisible.";
                return null;
            }
            if (MarkupExtensions.Contains(Path.GetExtension(name))) text = StripMarkup(text);
            if (text.Contains('\0'))
            {
                problem = "Le fichier contient des données binaires et ne peut pas être lu comme du texte.";
                return null;
            }
        }

        if (string.IsNullOrWhiteSpace(text))
        {
            problem = "Le fichier ne contient aucun texte à indexer.";
            return null;
        }
        return text.Replace("\r\n", "\n").Replace('\r', '\n');
    }

    [GeneratedRegex(@"<(script|style)\b[^>]*>.*?</\1\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex ScriptBlocks();

    [GeneratedRegex(@"<br\s*/?>|</(p|div|li|h[1-6]|tr|section|article|title)\s*>", RegexOptions.IgnoreCase)]
    private static partial Regex BlockEnds();

    [GeneratedRegex(@"<!--.*?-->|<[^>]+>", RegexOptions.Singleline)]
    private static partial Regex Tags();

    [GeneratedRegex(@"[ \t]+")]
    private static partial Regex Blanks();

    private static string StripMarkup(string markup)
    {
        var text = ScriptBlocks().Replace(markup, " ");
        text = BlockEnds().Replace(text, "\n\n");
        text = Tags().Replace(text, " ");
        text = WebUtility.HtmlDecode(text);
        return string.Join("\n", text.Split('\n').Select(line => Blanks().Replace(line, " ").Trim()));
    }

    [GeneratedRegex(@"stream\r?\n")]
    private static partial Regex StreamStart();

    [GeneratedRegex(@"\[(?<array>(?:\\.|[^\]\\])*)\]\s*TJ|\((?<string>(?:\\.|[^\\)])*)\)\s*(?:Tj|'|"")|(?<break>T\*|\b(?:Td|TD|ET)\b)", RegexOptions.Singleline)]
    private static partial Regex PdfTextOperators();

    [GeneratedRegex(@"\((?<s>(?:\\.|[^\\)])*)\)(?<gap>\s*-?\d+(?:\.\d+)?\s*)?", RegexOptions.Singleline)]
    private static partial Regex PdfArrayStrings();

    /// <summary>The text shown by a PDF's page streams (raw or Flate-compressed).</summary>
    private static string ExtractPdfText(byte[] bytes)
    {
        var latin = Encoding.Latin1.GetString(bytes);
        var text = new StringBuilder();
        foreach (Match start in StreamStart().Matches(latin))
        {
            var begin = start.Index + start.Length;
            var end = latin.IndexOf("endstream", begin, StringComparison.Ordinal);
            if (end < 0) break;
            var raw = bytes.AsSpan(begin, end - begin).ToArray();
            var dictionaryStart = latin.LastIndexOf("<<", start.Index, Math.Min(start.Index, 400), StringComparison.Ordinal);
            var dictionary = dictionaryStart >= 0 ? latin[dictionaryStart..start.Index] : "";
            string content;
            if (dictionary.Contains("/FlateDecode", StringComparison.Ordinal))
            {
                try
                {
                    using var input = new MemoryStream(raw);
                    using var inflater = new ZLibStream(input, CompressionMode.Decompress);
                    using var output = new MemoryStream();
                    inflater.CopyTo(output);
                    content = Encoding.Latin1.GetString(output.ToArray());
                }
                catch (InvalidDataException) { continue; }
            }
            else if (dictionary.Contains("/Filter", StringComparison.Ordinal)) continue;
            else content = Encoding.Latin1.GetString(raw);

            foreach (Match op in PdfTextOperators().Matches(content))
            {
                if (op.Groups["break"].Success) { text.Append('\n'); continue; }
                if (op.Groups["string"].Success) { text.Append(PdfUnescape(op.Groups["string"].Value)); continue; }
                foreach (Match part in PdfArrayStrings().Matches(op.Groups["array"].Value))
                {
                    text.Append(PdfUnescape(part.Groups["s"].Value));
                    // A large negative kerning in a TJ array stands for a space between words.
                    if (part.Groups["gap"].Success && double.TryParse(part.Groups["gap"].Value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var gap) && gap < -200)
                        text.Append(' ');
                }
            }
            text.Append('\n');
        }
        return text.ToString();
    }

    private static string PdfUnescape(string value)
    {
        var builder = new StringBuilder(value.Length);
        for (var i = 0; i < value.Length; i++)
        {
            var c = value[i];
            if (c != '\\' || i + 1 >= value.Length) { builder.Append(c); continue; }
            var next = value[++i];
            switch (next)
            {
                case 'n': builder.Append('\n'); break;
                case 'r': builder.Append('\n'); break;
                case 't': builder.Append(' '); break;
                case 'b' or 'f': break;
                case >= '0' and <= '7':
                    var octal = next.ToString();
                    while (octal.Length < 3 && i + 1 < value.Length && value[i + 1] is >= '0' and <= '7') octal += value[++i];
                    builder.Append((char)Convert.ToInt32(octal, 8));
                    break;
                default: builder.Append(next); break;
            }
        }
        return builder.ToString();
    }

    // ---------------------------------------------------------------- passages and search

    /// <summary>
    /// Cuts a text into passages: its paragraphs, small ones joined and long ones split at sentence
    /// ends, each at most <see cref="MaxPassageLength"/> characters.
    /// </summary>
    public static List<string> SplitPassages(string text)
    {
        var passages = new List<string>();
        var current = new StringBuilder();
        foreach (var paragraph in text.Split("\n\n", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var pieces = paragraph.Length <= MaxPassageLength ? [paragraph] : SplitLong(paragraph);
            foreach (var piece in pieces)
            {
                if (current.Length > 0 && current.Length + piece.Length + 1 > MaxPassageLength)
                {
                    passages.Add(current.ToString());
                    current.Clear();
                }
                if (current.Length > 0) current.Append('\n');
                current.Append(piece);
                // A heading or a short line stays with what follows; a full paragraph closes the passage.
                if (current.Length >= MaxPassageLength / 2)
                {
                    passages.Add(current.ToString());
                    current.Clear();
                }
            }
        }
        if (current.Length > 0) passages.Add(current.ToString());
        return passages.Where(p => p.Any(char.IsLetterOrDigit)).ToList();
    }

    private static IEnumerable<string> SplitLong(string paragraph)
    {
        var piece = new StringBuilder();
        foreach (var sentence in SentenceBreak().Split(paragraph).Where(s => s.Length > 0))
        {
            var rest = sentence;
            while (rest.Length > MaxPassageLength)
            {
                var cut = rest.LastIndexOf(' ', MaxPassageLength);
                if (cut <= 0) cut = MaxPassageLength;
                if (piece.Length > 0) { yield return piece.ToString(); piece.Clear(); }
                yield return rest[..cut].Trim();
                rest = rest[cut..].Trim();
            }
            if (piece.Length > 0 && piece.Length + rest.Length + 1 > MaxPassageLength)
            {
                yield return piece.ToString();
                piece.Clear();
            }
            if (piece.Length > 0) piece.Append(' ');
            piece.Append(rest);
        }
        if (piece.Length > 0) yield return piece.ToString();
    }

    /// <summary>The normalised search terms of a query (its non-trivial words, once each).</summary>
    public static List<string> QueryTerms(string query)
    {
        var terms = Words(query).Select(w => w.Normalized).Where(IsKeyword).Distinct().ToList();
        // A query made only of short or common words still searches for them.
        return terms.Count > 0 ? terms : Words(query).Select(w => w.Normalized).Where(w => w.Length >= 2).Distinct().ToList();
    }

    /// <summary>Whether a word of a passage answers a term: the same word, or its plural/derived form.</summary>
    private static bool Matches(string word, string term) =>
        word == term
        || (term.Length >= 4 && word.StartsWith(term, StringComparison.Ordinal) && word.Length - term.Length <= 4)
        || (word.Length >= 4 && term.StartsWith(word, StringComparison.Ordinal) && term.Length - word.Length <= 2);

    /// <summary>
    /// The word search over the indexed passages: each passage is scored by the query terms it
    /// contains (rarer terms weigh more, repeated ones a little more); the best ones come first.
    /// </summary>
    public static List<KnowledgeHit> Search(IReadOnlyCollection<KnowledgeDocument> documents, string query, int max = MaxSearchResults)
    {
        var terms = QueryTerms(query);
        if (terms.Count == 0) return [];
        var passages = documents
            .SelectMany(d => d.Passages.Select((text, i) => (Document: d, Number: i + 1, Text: text, Words: Words(text).ToList())))
            .ToList();
        if (passages.Count == 0) return [];

        var frequency = terms.ToDictionary(t => t, t => passages.Count(p => p.Words.Any(w => Matches(w.Normalized, t))));
        var hits = new List<KnowledgeHit>();
        foreach (var passage in passages)
        {
            double score = 0;
            var matched = 0;
            int? firstIndex = null;
            foreach (var term in terms)
            {
                var occurrences = passage.Words.Where(w => Matches(w.Normalized, term)).ToList();
                if (occurrences.Count == 0) continue;
                matched++;
                var weight = Math.Log(1.0 + (double)passages.Count / frequency[term]);
                score += weight * (1 + Math.Log(occurrences.Count));
                firstIndex = Math.Min(firstIndex ?? int.MaxValue, occurrences[0].Index);
            }
            if (matched == 0) continue;
            // Passages holding every term of a multi-word query come before partial matches.
            if (terms.Count > 1 && matched == terms.Count) score *= 1.5;
            hits.Add(new KnowledgeHit(passage.Document, passage.Number, Math.Round(score, 4), Excerpt(passage.Text, firstIndex ?? 0)));
        }
        return hits
            .OrderByDescending(h => h.Score)
            .ThenBy(h => h.Document.Name, StringComparer.CurrentCulture)
            .ThenBy(h => h.Passage)
            .Take(max)
            .ToList();
    }

    /// <summary>About 280 characters of the passage around its first matching word.</summary>
    private static string Excerpt(string passage, int index)
    {
        const int before = 90, length = 280;
        if (passage.Length <= length) return Collapse(passage);
        int start;
        if (index <= before) start = 0;
        else
        {
            // Start at the line or sentence that holds the match when it begins close enough
            // before it, otherwise at a word boundary.
            var newline = passage.LastIndexOf('\n', index - 1);
            var sentence = passage.LastIndexOf(". ", index - 1, StringComparison.Ordinal);
            var boundary = Math.Max(newline >= 0 ? newline + 1 : -1, sentence >= 0 ? sentence + 2 : -1);
            if (boundary >= 0 && index - boundary <= before * 2) start = boundary;
            else
            {
                start = index - before;
                var space = passage.IndexOf(' ', start);
                if (space >= 0 && space < index) start = space + 1;
            }
        }
        var end = Math.Min(passage.Length, start + length);
        if (end < passage.Length)
        {
            var space = passage.LastIndexOf(' ', end);
            if (space > start + length / 2) end = space;
        }
        return (start > 0 ? "…" : "") + Collapse(passage[start..end]) + (end < passage.Length ? "…" : "");
    }

    // ---------------------------------------------------------------- the model stand-in

    /// <summary>
    /// The reply of one agent (or of the assistant when <paramref name="agent"/> is null), computed
    /// from the message: its main sentences, key words and figures, the attachments read and the
    /// knowledge passages found. In a team, each agent after the first starts from the key words
    /// the previous ones did not put first.
    /// </summary>
    public static string ComposeReply(
        string message,
        Agent? agent,
        string? agentInstructions,
        int positionInTeam,
        string? previousSpeaker,
        IReadOnlyList<ChatAttachmentText> attachments,
        IReadOnlyList<KnowledgeHit> knowledge,
        int turnNumber)
    {
        var builder = new StringBuilder();
        // "@Nom" only addresses an agent: it is not part of what the message is about.
        message = Collapse(MentionPattern().Replace(message, " "));
        if (message.Length == 0) message = "(mention seule)";
        var keyWords = KeyWords(message, 6);
        if (positionInTeam > 0 && keyWords.Count > 1)
        {
            var shift = positionInTeam % keyWords.Count;
            keyWords = [.. keyWords.Skip(shift), .. keyWords.Take(shift)];
        }

        if (previousSpeaker is not null) builder.Append("Après ").Append(previousSpeaker).Append(", ");
        builder.Append(turnNumber > 1 ? $"tour {turnNumber} de la conversation — " : "");
        builder.Append(message.TrimEnd().EndsWith('?') ? "votre question porte sur" : "votre demande porte sur");
        builder.Append(keyWords.Count > 0 ? " " + JoinFrench(keyWords.Take(3).Select(k => $"« {k} »")) : " un message sans mot-clé reconnu");
        builder.Append(".\n\n");

        builder.Append("Synthèse : « ").Append(Summarize(message, keyWords)).Append(" »\n");
        if (keyWords.Count > 3) builder.Append("Autres points relevés : ").Append(string.Join(", ", keyWords.Skip(3))).Append(".\n");
        var figures = FigurePattern().Matches(message).Select(m => m.Value.Trim()).Where(v => v.Any(char.IsDigit)).Distinct().Take(6).ToList();
        if (figures.Count > 0) builder.Append("Chiffres à retenir : ").Append(string.Join(" ; ", figures)).Append(".\n");

        if (agent is not null)
        {
            var profileWords = KeyWords($"{agent.Description} {agentInstructions}", 40)
                .Select(Normalize).ToHashSet(StringComparer.Ordinal);
            var shared = keyWords.Where(k => profileWords.Contains(Normalize(k))).ToList();
            builder.Append('\n').Append(agent.Name).Append(" (")
                .Append(string.IsNullOrWhiteSpace(agent.Description) ? "profil personnalisé" : FirstSentence(agent.Description!).TrimEnd('.'))
                .Append(shared.Count > 0 ? ") : ces points relèvent directement de mon rôle — " + string.Join(", ", shared) + ".\n" : ") : je traite ces points sous l’angle de mon rôle.\n");
        }

        foreach (var attachment in attachments)
        {
            builder.Append("\nPièce jointe « ").Append(attachment.Name).Append(" » ");
            if (attachment.Text is null)
            {
                builder.Append($"({attachment.Size / 1024d:N0} Ko) : contenu non lisible comme texte, seul son nom est pris en compte.\n");
                continue;
            }
            var words = Words(attachment.Text).Count();
            var dominant = KeyWords(attachment.Text, 5);
            builder.Append($": {words} mots");
            if (dominant.Count > 0) builder.Append(", termes dominants : ").Append(string.Join(", ", dominant));
            var relevant = BestSentence(attachment.Text, keyWords);
            if (relevant is not null) builder.Append(".\nPassage le plus proche de votre demande : « ").Append(Shorten(relevant, 240)).Append(" »");
            builder.Append(".\n");
        }

        if (knowledge.Count > 0)
        {
            builder.Append("\nD’après la base de connaissances :\n");
            foreach (var hit in knowledge)
                builder.Append("– ").Append(hit.Document.Name).Append(" · passage ").Append(hit.Passage)
                    .Append(" : « ").Append(Shorten(hit.Excerpt.Trim('…'), 260)).Append(" »\n");
        }

        var reply = builder.ToString().TrimEnd();
        return char.ToUpper(reply[0], CultureInfo.GetCultureInfo("fr-FR")) + reply[1..];
    }

    /// <summary>The message's main sentences: its only one, or the two that carry most key words, in order.</summary>
    private static string Summarize(string message, IReadOnlyList<string> keyWords)
    {
        var sentences = SentenceBreak().Split(message.Trim()).Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
        if (sentences.Count <= 2) return Shorten(string.Join(" ", sentences), 240);
        var keys = keyWords.Select(Normalize).ToHashSet(StringComparer.Ordinal);
        var best = sentences
            .Select((s, i) => (Sentence: s, Index: i, Score: Words(s).Count(w => keys.Contains(w.Normalized))))
            .OrderByDescending(s => s.Score).ThenBy(s => s.Index)
            .Take(2)
            .OrderBy(s => s.Index)
            .Select(s => s.Sentence);
        return Shorten(string.Join(" … ", best), 240);
    }

    private static string? BestSentence(string text, IReadOnlyList<string> keyWords)
    {
        var keys = keyWords.Select(Normalize).ToHashSet(StringComparer.Ordinal);
        return SentenceBreak().Split(text)
            .Select(s => s.Trim())
            .Where(s => s.Length > 20)
            .Select((s, i) => (Sentence: s, Index: i, Score: Words(s).Count(w => keys.Contains(w.Normalized))))
            .Where(s => s.Score > 0 || keys.Count == 0)
            .OrderByDescending(s => s.Score).ThenBy(s => s.Index)
            .Select(s => s.Sentence)
            .FirstOrDefault();
    }

    private static string FirstSentence(string text)
    {
        var first = SentenceBreak().Split(text.Trim()).FirstOrDefault(s => s.Length > 0) ?? text;
        return first.Length > 0 ? char.ToLower(first[0], CultureInfo.GetCultureInfo("fr-FR")) + first[1..] : first;
    }

    private static string JoinFrench(IEnumerable<string> items)
    {
        var list = items.ToList();
        return list.Count <= 1 ? string.Join("", list) : string.Join(", ", list.Take(list.Count - 1)) + " et " + list[^1];
    }

    /// <summary>The reply cut into stream chunks of a few words (the spacing stays with each chunk).</summary>
    public static IEnumerable<string> StreamChunks(string reply, int wordsPerChunk = 3)
    {
        var words = Regex.Matches(reply, @"\S+\s*").Select(m => m.Value).ToList();
        var leading = reply.Length - reply.TrimStart().Length;
        if (leading > 0 && words.Count > 0) words[0] = reply[..leading] + words[0];
        for (var i = 0; i < words.Count; i += wordsPerChunk)
            yield return string.Concat(words.Skip(i).Take(wordsPerChunk));
    }
}
