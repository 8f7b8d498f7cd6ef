/*
 * Holds a task reply's task id, text, visibility scope and attachment uploads, each settable only
 * at initialization.
 */
using System;
using System.Collections.Generic;

namespace IxreNor.Services
{
    public sealed class ReplyInternalTaskRequest
    {
        public int TaskId { get; init; }
        public string Body { get; init; } = string.Empty;
        public string Scope { get; init; } = "CreatorOnly";
        /// <summary>
        /// Defaults to an empty array, so readers can enumerate attachments without a null check.
        /// </summary>
        public IReadOnlyCollection<InternalTaskAttachmentUpload> Attachments { get; init; } = Array.Empty<InternalTaskAttachmentUpload>();
    }
}
