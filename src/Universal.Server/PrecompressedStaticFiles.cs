/*
 * Serves precompressed static files. For GET and HEAD requests under a prefix, the middleware
 * rewrites the path to a .br or .gz sibling when the client accepts that encoding and the sibling
 * exists. It stores the original path and chosen encoding in HttpContext.Items. PrepareResponse
 * reads them back as the file is served, to set Content-Encoding and the content type of the
 * uncompressed path. The middleware must run before static file serving so the rewritten path is
 * the one served.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.FileProviders;
using Microsoft.Net.Http.Headers;

namespace Universal.Server;

internal static class PrecompressedStaticFiles
{
    /// <summary>
    /// Order matters: later candidates must beat the current quality strictly, so br wins ties.
    /// </summary>
    private static readonly (string Encoding, string Extension)[] Encodings =
    [
        ("br", ".br"),
        ("gzip", ".gz")
    ];

    /// <summary>
    /// These two keys carry per-request state from the middleware to PrepareResponse.
    /// </summary>
    private const string OriginalPathKey = "PSU.Precompressed.OriginalPath";
    private const string EncodingKey = "PSU.Precompressed.Encoding";

    internal static IApplicationBuilder UsePrecompressedFiles(this IApplicationBuilder app, IFileProvider files, PathString requestPath)
    {
        ArgumentNullException.ThrowIfNull(app);
        ArgumentNullException.ThrowIfNull(files);

        return app.Use((HttpContext context, RequestDelegate next) =>
        {
            var request = context.Request;
            if ((HttpMethods.IsGet(request.Method) || HttpMethods.IsHead(request.Method)) &&
                request.Path.StartsWithSegments(requestPath, StringComparison.OrdinalIgnoreCase, out var subPath) &&
                subPath.HasValue &&
                !IsCompressedFile(subPath.Value))
            {
                var selected = SelectEncoding(context, files, subPath.Value);
                if (selected is not null)
                {
                    context.Items[OriginalPathKey] = request.Path.Value;
                    context.Items[EncodingKey] = selected.Value.Encoding;
                    // For example, /static/app.js becomes /static/app.js.br, which the downstream
                    // file middleware then serves.
                    request.Path = new PathString(request.Path.Value + selected.Value.Extension);
                }
            }

            return next(context);
        });
    }

    internal static void PrepareResponse(StaticFileResponseContext context, IContentTypeProvider contentTypes)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(contentTypes);

        var httpContext = context.Context;
        // Added even when nothing was rewritten, because the same URL can return different bodies
        // depending on Accept-Encoding.
        httpContext.Response.Headers.Append(HeaderNames.Vary, HeaderNames.AcceptEncoding);

        if (httpContext.Items[EncodingKey] is not string encoding ||
            httpContext.Items[OriginalPathKey] is not string path)
        {
            return;
        }

        httpContext.Response.Headers[HeaderNames.ContentEncoding] = encoding;
        // The type comes from the original path, since the .br or .gz name would not map to the
        // real content type.
        httpContext.Response.ContentType = contentTypes.TryGetContentType(path, out var contentType)
            ? contentType
            : "application/octet-stream";
    }

    private static bool IsCompressedFile(string path)
    {
        return Encodings.Any(e => path.EndsWith(e.Extension, StringComparison.OrdinalIgnoreCase));
    }

    private static (string Encoding, string Extension)? SelectEncoding(HttpContext context, IFileProvider files,
        string subPath)
    {
        var accepted = context.Request.GetTypedHeaders().AcceptEncoding;
        // With no Accept-Encoding header, the uncompressed file is served.
        if (accepted.Count == 0)
        {
            return null;
        }

        (string Encoding, string Extension)? selected = null;
        var selectedQuality = 0.0;
        foreach (var candidate in Encodings)
        {
            var quality = GetQuality(accepted, candidate.Encoding);
            // Quality 0 means refused, so it is never chosen and the file lookup is skipped. For
            // example, "gzip, br;q=0.5" picks br at 0.5 if it exists, then gzip at 1 replaces it
            // if it exists.
            if (quality <= selectedQuality)
            {
                continue;
            }

            var file = files.GetFileInfo(subPath + candidate.Extension);
            if (file is not null && file.Exists && !file.IsDirectory)
            {
                selected = candidate;
                selectedQuality = quality;
            }
        }

        return selected;
    }

    private static double GetQuality(IList<StringWithQualityHeaderValue> accepted, string encoding)
    {
        var explicitValue = accepted.FirstOrDefault(value => value.Value.Equals(encoding, StringComparison.OrdinalIgnoreCase));
        if (explicitValue is not null)
        {
            // A missing q defaults to 1. An explicit entry overrides the wildcard, so "br;q=0, *"
            // refuses br.
            return explicitValue.Quality ?? 1;
        }

        var wildcard = accepted.FirstOrDefault(value => value.Value.Equals("*", StringComparison.Ordinal));
        if (wildcard is not null)
        {
            return wildcard.Quality ?? 1;
        }

        return 0;
    }
}
