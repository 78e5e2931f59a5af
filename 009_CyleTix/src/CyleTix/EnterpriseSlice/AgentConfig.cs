/*
 * Declares an immutable record that groups five string settings and compares instances by value.
 */
using System.Buffers;
using System.Security.Cryptography;
using System.Text.Json;
using CyleTix.EnterpriseAgent;
namespace CyleTix.EnterpriseSlice;
sealed record AgentConfig(string Url,string Token,string Tenant,string Device,string CommandPublicKey);
