/*
 * Lists five result states: one success value and four distinct failure kinds.
 */
using System.Text.Json;

namespace EzanVakti.Services;

public enum LocationStatus
{
    Success,
    AccessDenied,
    Timeout,
    NotSupported,
    Failed
}
