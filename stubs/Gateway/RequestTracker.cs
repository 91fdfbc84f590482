// Stand-in for the gateway server, for development and tests only.
// Keeps track, in memory, of the requests sent to agents, their results and the pending existence questions.

using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;

namespace Gateway
{
    /// <summary>
    /// Holds, in memory and in thread-safe dictionaries, the sent requests by Id and the open
    /// existence questions by correlation id, compared without regard to case. Each request and
    /// question carries a TaskCompletionSource that a later result or answer completes. An answer
    /// whose correlation id is missing or unknown is matched by request id instead, and a matched
    /// question is removed.
    /// </summary>
    public class ReceivedResult
    {
        public string ContentType { get; set; }

        public byte[] Body { get; set; }

        public DateTimeOffset ReceivedAt { get; set; }
    }

    public class TrackedRequest
    {
        public Guid Id { get; set; }

        public string AgentId { get; set; }

        public string CorrelationId { get; set; }

        public string Type { get; set; }

        public DateTimeOffset SentAt { get; set; }

        public bool Acknowledged { get; set; }

        public TaskCompletionSource<ReceivedResult> Result { get; } =
            new TaskCompletionSource<ReceivedResult>(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    public class RequestTracker
    {
        private readonly ConcurrentDictionary<Guid, TrackedRequest> requests = new ConcurrentDictionary<Guid, TrackedRequest>();

        // Pending existence questions by the CorrelationId sent with them.
        private readonly ConcurrentDictionary<string, ExistenceQuestion> existenceQuestions =
            new ConcurrentDictionary<string, ExistenceQuestion>(StringComparer.OrdinalIgnoreCase);

        public void Add(TrackedRequest request)
        {
            this.requests[request.Id] = request;
        }

        public bool TryGet(Guid id, out TrackedRequest request)
        {
            return this.requests.TryGetValue(id, out request);
        }

        public void Acknowledged(string id)
        {
            if (Guid.TryParse(id, out Guid guid) && this.requests.TryGetValue(guid, out TrackedRequest request))
            {
                request.Acknowledged = true;
            }
        }

        // False when no request with that id was sent.
        public bool ResultReceived(Guid id, ReceivedResult result)
        {
            if (!this.requests.TryGetValue(id, out TrackedRequest request))
            {
                return false;
            }

            request.Result.TrySetResult(result);
            return true;
        }

        public Task<bool> AskExistence(Guid requestId, string correlationId)
        {
            ExistenceQuestion question = new ExistenceQuestion { RequestId = requestId };
            this.existenceQuestions[correlationId] = question;
            return question.Answer.Task;
        }

        public void ForgetExistenceQuestion(string correlationId)
        {
            this.existenceQuestions.TryRemove(correlationId, out _);
        }

        // False when nobody was waiting for that answer.
        public bool AnswerExistence(RequestExistenceAnswer answer)
        {
            string correlationId = answer.CorrelationId;
            if (correlationId == null || !this.existenceQuestions.ContainsKey(correlationId))
            {
                // Fall back to the request id, should the correlation id not come back.
                Guid.TryParse(answer.Id, out Guid requestId);
                correlationId = this.existenceQuestions
                    .Where(pair => pair.Value.RequestId == requestId)
                    .Select(pair => pair.Key)
                    .FirstOrDefault();
            }

            if (correlationId == null || !this.existenceQuestions.TryRemove(correlationId, out ExistenceQuestion question))
            {
                return false;
            }

            question.Answer.TrySetResult(answer.RequestExists);
            return true;
        }

        private class ExistenceQuestion
        {
            public Guid RequestId { get; set; }

            public TaskCompletionSource<bool> Answer { get; } =
                new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }
}
