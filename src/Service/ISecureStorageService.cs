/*
 * Declares async save and nullable lookup of keyed strings, plus a synchronous delete returning
 * bool.
 */
namespace DrariTro.Service;

public interface ISecureStorageService
{
	Task Save(string key, string value);

	Task<string?> Get(string key);

	bool Delete(string key);
}
