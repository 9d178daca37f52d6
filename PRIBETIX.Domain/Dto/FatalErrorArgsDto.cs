/*
 * Pairs a custom message with the exception behind a fatal error.
 */
using System;

namespace PRIBETIX.Domain.Dto;

public class FatalErrorArgsDto
{
    public string CustomMessage { get; set; }
    public Exception Exception { get; set; }
}
