/*
 * Asynchronous callback that receives a code; callers can await the Task it returns.
 */
using System.Threading.Tasks;

namespace Shared.Client.Service;

public delegate Task AuthCodeReceived(string code);
