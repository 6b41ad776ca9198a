/*
 * Declares generic HTTP verbs against a full Uri, each returning CloudflareResult<TResult>. Each
 * write verb has two overloads: one sends a body of the result type, and the other uses TContent
 * so the body type can differ.
 */
using System;

namespace user
{
    public interface ICloudflareRest
    {
        CloudflareResult<TResult> Get<TResult>(Uri u);
        CloudflareResult<TResult> Delete<TResult>(Uri u);
        CloudflareResult<TResult> Patch<TResult>(Uri u, TResult content);
        CloudflareResult<TResult> Patch<TResult, TContent>(Uri u, TContent content);
        CloudflareResult<TResult> Post<TResult>(Uri u, TResult content);
        CloudflareResult<TResult> Post<TResult, TContent>(Uri u, TContent content);
        CloudflareResult<TResult> Put<TResult>(Uri u, TResult content);
        CloudflareResult<TResult> Put<TResult, TContent>(Uri u, TContent content);
    }
}
