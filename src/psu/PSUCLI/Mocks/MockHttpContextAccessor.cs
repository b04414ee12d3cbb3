/*
 * An IHttpContextAccessor holding only the context a caller assigns.
 */
using Microsoft.AspNetCore.Http;

namespace PSUCLI.Mocks;

public class MockHttpContextAccessor : IHttpContextAccessor
{
    public HttpContext HttpContext { get; set; }
}
