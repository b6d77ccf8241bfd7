// Stand-in for the FenveTra API (not the product's server): the chat. `POST api/chat` answers with
// server-sent events — `delta` {delta, agentId, agentName} while the reply is produced, then
// `completed` with the ChatResponse (or `error` {message, code}). The "model" is AssistantText's
// deterministic transformation of the message; each targeted agent answers in turn. `POST
// api/chat/{id}/stop` ends the production of a running reply: the stream then stays open until the
// client, told that the stop was accepted, cancels its reading (it shows the interruption itself).
using System.Text.Json;
using System.Text.RegularExpressions;
using FenveTra.Api.Infrastructure;
using FenveTra.Api.State;
using FenveTra.Contracts;
using Microsoft.AspNetCore.Http.Features;

namespace FenveTra.Api.Routes;

public static partial class AssistantChatRoutes
{
    private const string Category = "Chat";
    private const int MaxMessageLength = 20_000;
    private const int MaxTargets = 8;
    private const int MaxAttachments = 10;
    private const int KnowledgePassagesPerReply = 3;
    /// <summary>The pause between two stream chunks (a few words each).</summary>
    private static readonly TimeSpan ChunkDelay = TimeSpan.FromMilliseconds(35);
    /// <summary>How long a stopped stream waits for the client to hang up before closing with an error event.</summary>
    private static readonly TimeSpan StopGrace = TimeSpan.FromSeconds(15);
    private const string AssistantName = "FENVETRA";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    [GeneratedRegex("^[A-Za-z0-9_-]{1,64}$")]
    private static partial Regex ConversationIdPattern();

    public static void MapAssistantChatRoutes(this RouteGroupBuilder api)
    {
        api.MapPost("/chat", Chat);
        api.MapPost("/chat/{id}/stop", Stop);
        api.MapGet("/chat/{id}/messages", Messages);
    }

    /// <summary>The conversation's turns, oldest first: {"messages": [{role, content}]}. An unknown id is a new, empty conversation.</summary>
    private static IResult Messages(string id, Caller caller, ApiState state)
    {
        lock (state.Sync)
        {
            var conversation = state.FindConversation(id);
            if (conversation is null) return Results.Json(new { messages = Array.Empty<object>() });
            if (conversation.AccountId != caller.Account.Id) return ApiErrors.NotFound("Conversation introuvable.");
            return Results.Json(new
            {
                messages = conversation.Messages.Select(m => new
                {
                    role = m.Role,
                    content = m.AgentName is null ? m.Content : $"{m.AgentName} — {m.Content}",
                }).ToList(),
            });
        }
    }

    private static IResult Stop(string id, Caller caller, ApiState state, HttpContext http)
    {
        var stream = state.FindChatStream(caller.Account.Id, id);
        if (stream is null)
            return ApiErrors.Error(StatusCodes.Status409Conflict, "Aucune réponse n’est en cours dans cette conversation.", "no_active_run");
        stream.Stop.Cancel();
        state.AddAudit(Category, "Arrêt de réponse demandé", caller.Account, null, $"Conversation {stream.ConversationId}", null, http);
        return Results.Json(new { stopped = true });
    }

    private sealed record Target(Agent? Agent, string Name);

    private static async Task<IResult> Chat(ChatRequest request, Caller caller, ApiState state, HttpContext http)
    {
        var account = caller.Account;
        var now = DateTimeOffset.UtcNow;
        var message = request.Message?.Trim() ?? "";
        if (message.Length == 0) return ApiErrors.BadRequest("Le message est vide.", "empty_message");
        if (message.Length > MaxMessageLength)
            return ApiErrors.BadRequest($"Le message dépasse {MaxMessageLength:N0} caractères.", "message_too_long");
        var conversationId = request.ConversationId?.Trim() ?? "";
        if (!ConversationIdPattern().IsMatch(conversationId))
            return ApiErrors.BadRequest("Identifiant de conversation invalide.", "invalid_conversation");

        if (state.ChatRefusal(account, now) is { } quota)
        {
            state.AddAudit(Category, "Message refusé", account, null, $"Conversation {conversationId}", quota, http);
            return ApiErrors.Forbidden(quota, "token_limit_reached");
        }

        List<Target> targets;
        List<ChatAttachmentText> attachments = [];
        string modelId;
        lock (state.Sync)
        {
            var conversation = state.FindConversation(conversationId);
            if (conversation is not null && conversation.AccountId != account.Id) return ApiErrors.NotFound("Conversation introuvable.");

            var targetIds = request.AgentIds is { Count: > 0 } ids ? ids.ToList()
                : !string.IsNullOrWhiteSpace(request.AgentId) ? [request.AgentId]
                : !string.IsNullOrWhiteSpace(request.GroupId)
                    ? state.GroupsVisibleTo(account).FirstOrDefault(g => g.Id == request.GroupId)?.AgentIds.ToList()
                : MentionedAgents(state, account, message);
            if (targetIds is null) return ApiErrors.NotFound("Équipe introuvable.");
            targets = [];
            foreach (var agentId in targetIds.Distinct(StringComparer.Ordinal))
            {
                var agent = state.FindAgent(agentId);
                if (agent is null || !ApiState.CanUseAgent(account, agent))
                    return ApiErrors.NotFound($"Profil d’agent introuvable ou non attribué à ce compte : {agentId}.");
                if (string.Equals(agent.Status, "En pause", StringComparison.OrdinalIgnoreCase))
                    return ApiErrors.Error(StatusCodes.Status409Conflict, $"Le profil « {agent.Name} » est en pause : il ne répond pas aux messages.", "agent_paused");
                targets.Add(new Target(agent, agent.Name));
            }
            if (targets.Count > MaxTargets)
                return ApiErrors.BadRequest($"Un message peut solliciter au plus {MaxTargets} agents à la fois.", "too_many_agents");
            if (targets.Count == 0) targets.Add(new Target(null, AssistantName));

            var allowed = account.AllowedModels.Where(m => !string.IsNullOrWhiteSpace(m.ModelId)).Select(m => m.ModelId).ToList();
            if (!string.IsNullOrWhiteSpace(request.ModelId) && allowed.Count > 0 && !allowed.Contains(request.ModelId, StringComparer.Ordinal))
                return ApiErrors.Forbidden($"Le modèle « {request.ModelId} » n’est pas attribué à ce compte.", "model_not_allowed");
            modelId = !string.IsNullOrWhiteSpace(request.ModelId) ? request.ModelId
                : allowed.FirstOrDefault() ?? targets[0].Agent?.Model ?? ApiState.DefaultModelId;

            var attachmentIds = request.AttachmentIds?.Where(a => !string.IsNullOrWhiteSpace(a)).Distinct(StringComparer.OrdinalIgnoreCase).ToList() ?? [];
            if (attachmentIds.Count > MaxAttachments)
                return ApiErrors.BadRequest($"Joignez au plus {MaxAttachments} documents à un message.", "too_many_attachments");
            foreach (var stored in attachmentIds)
            {
                var file = state.FindFile(stored);
                if (file is null) return ApiErrors.NotFound($"Pièce jointe introuvable : {stored}.");
                var readable = AssistantText.IsIndexable(file.Stored) && file.Size <= AssistantText.MaxIndexableBytes(file.Stored);
                var text = readable ? AssistantText.ExtractText(file.Stored, state.ReadFileBytes(file), out _) : null;
                attachments.Add(new ChatAttachmentText(file.Stored, file.Size, text));
            }
        }

        var stream = state.BeginChatStream(account.Id, conversationId);
        if (stream is null)
            return ApiErrors.Error(StatusCodes.Status409Conflict, "Une réponse est déjà en cours dans cette conversation.", "run_in_progress");
        try
        {
            await StreamReplyAsync(request, message, conversationId, targets, attachments, modelId, stream, account, state, http);
        }
        finally
        {
            state.EndChatStream(stream);
        }
        return Results.Empty;
    }

    /// <summary>The visible agents named "@Nom" in the message, in the order they are mentioned.</summary>
    private static List<string> MentionedAgents(ApiState state, Account account, string message)
    {
        var text = AssistantText.Normalize(message);
        return state.AgentsVisibleTo(account)
            .Select(a => (Agent: a, At: text.IndexOf("@" + AssistantText.Normalize(a.Name), StringComparison.Ordinal)))
            .Where(m => m.At >= 0)
            .OrderBy(m => m.At)
            .Select(m => m.Agent.Id)
            .ToList();
    }

    private static async Task StreamReplyAsync(
        ChatRequest request, string message, string conversationId, List<Target> targets,
        List<ChatAttachmentText> attachments, string modelId, ActiveChatStream stream,
        Account account, ApiState state, HttpContext http)
    {
        var startedAt = DateTimeOffset.UtcNow;
        int turn;
        lock (state.Sync)
        {
            var conversation = state.FindConversation(conversationId);
            if (conversation is null)
            {
                conversation = new Conversation { Id = conversationId, AccountId = account.Id, CreatedAt = startedAt };
                state.Conversations.Add(conversation);
            }
            conversation.Messages.Add(new ConversationMessage("user", message, null, null, startedAt));
            conversation.UpdatedAt = startedAt;
            turn = conversation.Messages.Count(m => m.Role == "user");
        }

        var knowledge = request.UseKnowledgeBase ? state.SearchKnowledge(message, KnowledgePassagesPerReply) : [];

        var response = http.Response;
        response.StatusCode = StatusCodes.Status200OK;
        response.ContentType = "text/event-stream; charset=utf-8";
        response.Headers.CacheControl = "no-cache";
        http.Features.Get<IHttpResponseBodyFeature>()?.DisableBuffering();
        using var production = CancellationTokenSource.CreateLinkedTokenSource(http.RequestAborted, stream.Stop.Token);

        var replies = new List<(Target Target, string Text)>();
        long totalTokens = 0;
        var interrupted = false;
        string? previous = null;
        for (var position = 0; position < targets.Count && !interrupted; position++)
        {
            var target = targets[position];
            var instructions = target.Agent is null ? null : state.AgentInstructions(target.Agent.Id);
            var reply = AssistantText.ComposeReply(message, target.Agent, instructions, position, previous, attachments, knowledge, turn);
            var produced = new System.Text.StringBuilder();
            try
            {
                foreach (var chunk in AssistantText.StreamChunks(reply))
                {
                    production.Token.ThrowIfCancellationRequested();
                    await WriteEventAsync(response, "delta", new { delta = chunk, agentId = target.Agent?.Id, agentName = target.Name }, production.Token);
                    produced.Append(chunk);
                    await Task.Delay(ChunkDelay, production.Token);
                }
            }
            catch (OperationCanceledException)
            {
                interrupted = true;
            }
            catch (IOException)
            {
                interrupted = true;
            }

            var text = produced.ToString().TrimEnd();
            if (text.Length == 0 && interrupted) break;
            var inputTokens = AssistantText.CountTokens(message)
                              + attachments.Sum(a => AssistantText.CountTokens(a.Text))
                              + knowledge.Sum(h => AssistantText.CountTokens(h.Excerpt))
                              + AssistantText.CountTokens(instructions);
            var outputTokens = AssistantText.CountTokens(text);
            totalTokens += inputTokens + outputTokens;
            var now = DateTimeOffset.UtcNow;
            lock (state.Sync)
            {
                state.ChatRuns.Add(new ChatRun(Guid.NewGuid(), account.Id, conversationId, target.Agent?.Id, target.Agent?.Model ?? modelId,
                    now, inputTokens, outputTokens, interrupted));
                var conversation = state.FindConversation(conversationId)!;
                conversation.Messages.Add(new ConversationMessage("assistant", interrupted ? text + " […] (réponse interrompue)" : text,
                    target.Agent?.Id, target.Agent?.Name, now));
                conversation.UpdatedAt = now;
                if (target.Agent is not null) target.Agent.LastActivity = now;
            }
            replies.Add((target, text));
            previous = target.Name;
        }

        var detail = $"{targets.Count} destinataire(s) : {string.Join(", ", targets.Select(t => t.Name))} · {totalTokens:N0} tokens · modèle {modelId}"
                     + (knowledge.Count > 0 ? $" · {knowledge.Count} passage(s) de la base" : "")
                     + (attachments.Count > 0 ? $" · {attachments.Count} pièce(s) jointe(s)" : "");
        state.AddAudit(Category, interrupted ? "Réponse interrompue" : "Réponse générée", account, null, $"Conversation {conversationId}", detail, http);

        // Production is over: the conversation accepts a new message (and no second stop) from here.
        state.EndChatStream(stream);
        if (interrupted)
        {
            // Stopped: the client, told the stop was accepted, cancels its reading and shows the
            // interruption itself. A client that stays connected gets an error event at the end.
            if (http.RequestAborted.IsCancellationRequested) return;
            try
            {
                await Task.Delay(StopGrace, http.RequestAborted);
                await WriteEventAsync(response, "error", new ApiError("La réponse a été interrompue à votre demande.", "stopped"), http.RequestAborted);
            }
            catch (OperationCanceledException) { }
            catch (IOException) { }
            return;
        }

        // Agents answer under their own id (the client matches the streamed bubbles by it); the
        // assistant alone answers in Message only.
        var agentReplies = replies.Where(r => r.Target.Agent is not null)
            .Select(r => new ChatAgentReply(r.Target.Agent!.Id, r.Target.Agent.Name, r.Text))
            .ToList();
        var completed = new ChatResponse
        {
            Message = agentReplies.Count == 0
                ? replies.LastOrDefault().Text
                : string.Join("\n\n", agentReplies.Select(r => $"{r.AgentName} — {r.Message}")),
            AgentReplies = agentReplies.Count == 0 ? null : agentReplies,
            KnowledgeSources = knowledge.Select(h => new ChatKnowledgeSource(h.Document.Name, h.Passage)).ToList(),
            Usage = new ChatUsage(totalTokens),
            // The stand-in's only tools: the knowledge search and the reading of the attachments.
            ToolEvents = [.. request.UseKnowledgeBase ? [new ChatToolEvent("recherche_base_connaissances")] : Array.Empty<ChatToolEvent>(),
                .. attachments.Count > 0 ? [new ChatToolEvent("lecture_pieces_jointes")] : Array.Empty<ChatToolEvent>()],
        };
        try
        {
            await WriteEventAsync(response, "completed", completed, http.RequestAborted);
        }
        catch (OperationCanceledException) { }
        catch (IOException) { }
    }

    private static async Task WriteEventAsync(HttpResponse response, string name, object payload, CancellationToken ct)
    {
        var data = JsonSerializer.Serialize(payload, payload.GetType(), Json);
        await response.WriteAsync($"event: {name}\ndata: {data}\n\n", ct);
        await response.Body.FlushAsync(ct);
    }
}
