// Stand-in for the FenveTra API (not the product's server): the organisation's files (Documents
// page, chat attachments) and the knowledge base built from them — explicit indexing under the
// product's limits, removal, and the word search over the indexed passages.
using FenveTra.Api.Infrastructure;
using FenveTra.Api.State;
using FenveTra.Contracts;
using Microsoft.AspNetCore.Http.Features;

namespace FenveTra.Api.Routes;

public static class AssistantFileRoutes
{
    private const string FilesCategory = "Documents";
    private const string KnowledgeCategory = "Base de connaissances";
    private const int MaxQueryLength = 1000;

    public static void MapAssistantFileRoutes(this RouteGroupBuilder api)
    {
        api.MapGet("/files", ListFiles);
        api.MapPost("/files", UploadFile);
        api.MapGet("/files/{stored}", DownloadFile);
        api.MapDelete("/files/{stored}", DeleteFile);

        api.MapGet("/knowledge/documents", ListKnowledgeDocuments);
        api.MapPost("/knowledge/documents", IndexDocument);
        api.MapDelete("/knowledge/documents/{stored}", RemoveKnowledgeDocument);
        api.MapPost("/knowledge/search", Search);
    }

    private static UploadedFileDto ToFileDto(this StoredFile file) => new()
    {
        Stored = file.Stored,
        Size = file.Size,
        UploadedAt = file.UploadedAt,
    };

    private static KnowledgeDocumentDto ToKnowledgeDto(this KnowledgeDocument document) => new()
    {
        Stored = document.Stored,
        Name = document.Name,
        Size = document.Size,
        IndexedAt = document.IndexedAt,
    };

    private static IResult ListFiles(ApiState state)
    {
        lock (state.Sync)
            return Results.Json(state.Files.OrderByDescending(f => f.UploadedAt).Select(f => f.ToFileDto()).ToList());
    }

    /// <summary>multipart/form-data, part "file"; at most 50 Mio. Answers the stored file (201).</summary>
    private static async Task<IResult> UploadFile(Caller caller, ApiState state, HttpContext http)
    {
        var account = caller.Account;
        // Room for the multipart envelope around a file of the maximum size.
        if (http.Features.Get<IHttpMaxRequestBodySizeFeature>() is { IsReadOnly: false } limit)
            limit.MaxRequestBodySize = ApiState.MaxUploadBytes + 1024 * 1024;
        var tooLarge = ApiErrors.Error(StatusCodes.Status413PayloadTooLarge, "Le fichier dépasse la limite de 50 Mio.", "file_too_large");
        if (http.Request.ContentLength > ApiState.MaxUploadBytes + 1024 * 1024) return tooLarge;
        if (!http.Request.HasFormContentType)
            return ApiErrors.BadRequest("Envoyez le fichier en multipart/form-data, dans le champ « file ».", "file_missing");

        IFormFile? upload;
        try
        {
            var form = await http.Request.ReadFormAsync(http.RequestAborted);
            upload = form.Files.GetFile("file");
        }
        catch (BadHttpRequestException bad) when (bad.StatusCode == StatusCodes.Status413PayloadTooLarge)
        {
            return tooLarge;
        }
        catch (InvalidDataException)
        {
            return ApiErrors.BadRequest("Le formulaire envoyé est illisible.", "invalid_form");
        }
        if (upload is null)
            return ApiErrors.BadRequest("Aucun fichier reçu : le champ « file » est vide ou absent.", "file_missing");
        if (upload.Length > ApiState.MaxUploadBytes) return tooLarge;

        using var buffer = new MemoryStream((int)upload.Length);
        await upload.CopyToAsync(buffer, http.RequestAborted);
        var file = state.StoreFile(upload.FileName, buffer.ToArray(), account, DateTimeOffset.UtcNow);
        state.AddAudit(FilesCategory, "Document déposé", account, null, file.Stored, $"{file.Size:N0} octets", http);
        return Results.Json(file.ToFileDto(), statusCode: StatusCodes.Status201Created);
    }

    private static IResult DownloadFile(string stored, ApiState state)
    {
        var file = state.FindFile(stored);
        if (file is null || !File.Exists(state.FilePath(file))) return ApiErrors.NotFound("Document introuvable.");
        return Results.File(state.FilePath(file), file.ContentType, file.Stored);
    }

    /// <summary>Deletes the file for the whole organisation (its uploader or an administrator); it also leaves the knowledge base.</summary>
    private static IResult DeleteFile(string stored, Caller caller, ApiState state, HttpContext http)
    {
        var account = caller.Account;
        lock (state.Sync)
        {
            var file = state.FindFile(stored);
            if (file is null) return ApiErrors.NotFound("Document introuvable.");
            if (!ApiState.CanRemoveFile(account, file.UploadedBy))
            {
                state.AddAudit(FilesCategory, "Suppression de document refusée", account, null, file.Stored, "Ni auteur du dépôt ni administrateur", http);
                return ApiErrors.Forbidden("Seul l’auteur du dépôt ou un administrateur peut supprimer ce document.", "file_not_owned");
            }
            var wasIndexed = state.DeleteStoredFile(file);
            state.AddAudit(FilesCategory, "Document supprimé", account, null, file.Stored,
                wasIndexed ? "Retiré aussi de la base de connaissances" : $"{file.Size:N0} octets", http);
            return Results.NoContent();
        }
    }

    // ---------------------------------------------------------------- knowledge base

    private static IResult ListKnowledgeDocuments(ApiState state)
    {
        lock (state.Sync)
            return Results.Json(state.KnowledgeDocuments.OrderByDescending(d => d.IndexedAt).Select(d => d.ToKnowledgeDto()).ToList());
    }

    private static IResult IndexDocument(IndexKnowledgeDocumentRequest request, Caller caller, ApiState state, HttpContext http)
    {
        var account = caller.Account;
        var file = state.FindFile(request.Stored);
        if (file is null) return ApiErrors.NotFound("Document introuvable : déposez-le d’abord dans Documents.");
        var document = state.IndexFile(file, account, DateTimeOffset.UtcNow, out var refusal);
        if (document is null)
        {
            var (status, message, code) = refusal!.Value;
            state.AddAudit(KnowledgeCategory, "Indexation refusée", account, null, file.Stored, message, http);
            return ApiErrors.Error(status, message, code);
        }
        int count;
        lock (state.Sync) count = state.KnowledgeDocuments.Count;
        state.AddAudit(KnowledgeCategory, "Document indexé", account, null, document.Name,
            $"{document.Passages.Count} passage(s) · {count}/{ApiState.MaxKnowledgeDocuments} document(s)", http);
        return Results.Json(document.ToKnowledgeDto(), statusCode: StatusCodes.Status201Created);
    }

    /// <summary>Takes the document out of the search; the stored file stays.</summary>
    private static IResult RemoveKnowledgeDocument(string stored, Caller caller, ApiState state, HttpContext http)
    {
        var account = caller.Account;
        lock (state.Sync)
        {
            var document = state.FindKnowledgeDocument(stored);
            if (document is null) return ApiErrors.NotFound("Ce document n’est pas dans la base de connaissances.");
            if (!ApiState.CanRemoveFile(account, document.IndexedBy ?? state.FindFile(document.Stored)?.UploadedBy))
            {
                state.AddAudit(KnowledgeCategory, "Retrait de la base refusé", account, null, document.Name, "Ni auteur de l’indexation ni administrateur", http);
                return ApiErrors.Forbidden("Seul l’auteur de l’indexation ou un administrateur peut retirer ce document de la base.", "knowledge_not_owned");
            }
            state.KnowledgeDocuments.Remove(document);
            state.AddAudit(KnowledgeCategory, "Document retiré de la base", account, null, document.Name,
                $"{state.KnowledgeDocuments.Count}/{ApiState.MaxKnowledgeDocuments} document(s) restant(s)", http);
            return Results.NoContent();
        }
    }

    /// <summary>At most five passages of the indexed documents, best first.</summary>
    private static IResult Search(KnowledgeSearchRequest request, ApiState state)
    {
        var query = request.Query?.Trim() ?? "";
        if (query.Length == 0) return ApiErrors.BadRequest("Saisissez quelques mots à rechercher.", "empty_query");
        if (query.Length > MaxQueryLength) return ApiErrors.BadRequest($"La recherche est limitée à {MaxQueryLength} caractères.", "query_too_long");
        var hits = state.SearchKnowledge(query);
        return Results.Json(new KnowledgeSearchResponse
        {
            Results = hits.Select(h => new KnowledgeSearchResultDto(h.Document.Name, h.Passage, h.Excerpt)).ToList(),
        });
    }
}
