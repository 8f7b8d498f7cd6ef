/*
 * Holds the lawyer lookup list, which starts as an empty array rather than null until a caller
 * sets it.
 */
using System;
using System.Collections.Generic;
using IxreNor.Models;

namespace IxreNor.Services
{
    public sealed class LegalTransactionsLookups
    {
        public IReadOnlyList<UserLiteDto> Lawyers { get; set; } = Array.Empty<UserLiteDto>();
    }
}
