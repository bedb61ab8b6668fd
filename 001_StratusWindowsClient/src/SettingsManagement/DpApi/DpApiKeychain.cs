/*
 * Wraps one DpApiStorage file as a string-to-string key store. Each call reads the whole protected
 * dictionary, changes it in memory and writes all of it back. Reads give null or an empty list
 * when the file can't be read or holds no data. Writes do nothing when the storage reports that
 * the file can't be read or written.
 */
using System.Linq;
using System.Collections.Generic;
using Optional;
using Optional.Unsafe;

namespace Stratus.WindowsClient.SettingsManagement.DpApi;

public class DpApiKeychain<T> where T : IDpApiDictionary, new()
{
    private readonly DpApiStorage<T> _storage;

    public DpApiKeychain(string path)
    {
        _storage = new DpApiStorage<T>(path);
    }

    public string? Get(string id)
    {
        // can the file be read at all?
        if (!_storage.CanRead())
        {
            return null;
        }

        // Both outcomes end as null: storage returning no data (an empty or undecryptable file)
        // and a dictionary that lacks the id.
        return _storage.ReadProtectedData()
            .Filter(contract => contract.Dictionary.ContainsKey(id))
            .Map(contract => contract.Dictionary[id])
            .ValueOrDefault();
    }

    public void Store(string id, string value)
    {
        if (!_storage.CanRead() || !_storage.CanWrite())
        {
            return;
        }

        // An existing dictionary gets the entry added or overwritten. When the file has no
        // readable data yet, a new dictionary holding only this entry replaces the file's
        // contents.
        _storage.ReadProtectedData().Match(contract =>
        {
            contract.Dictionary[id] = value;
            _storage.StoreProtectedData(contract);
        }, () =>
        {
            var contract = new T { Dictionary = new Dictionary<string, string>() { { id, value } } };
            _storage.StoreProtectedData(contract);
        });
    }

    public void Remove(string id)
    {
        if (!_storage.CanRead() || !_storage.CanWrite())
        {
            return;
        }

        // Nothing is written when the file holds no data or the id isn't present, so removing an
        // absent id leaves the file untouched.
        _storage.ReadProtectedData().MatchSome(contract =>
        {
            var d = contract.Dictionary;
            if (!d.ContainsKey(id))
            {
                return;
            }

            d.Remove(id);
            contract.Dictionary = d;
            _storage.StoreProtectedData(contract);
        });
    }

    /// <summary>
    /// Returns a list of keys used in our dictionary
    /// </summary>
    /// <returns>List of keys in our dictionary</returns>
    public List<string> GetIds()
    {
        // Returns an empty list in two cases: the file can't be read, or it holds no data.
        return _storage.CanRead()
            ? _storage.ReadProtectedData().Map(contract =>
                contract.Dictionary.Keys.ToList()).ValueOr(new List<string>())
            : new List<string>();
    }
}
