/*
 * Passes each key and value straight through to the platform's SecureStorage.
 */
namespace DrariTro.Service;

public class SecureStorageService : ISecureStorageService
{
	public Task Save(string key, string value) => SecureStorage.Default.SetAsync(key, value);

	public Task<string?> Get(string key) => SecureStorage.Default.GetAsync(key);

	public bool Delete(string key) => SecureStorage.Default.Remove(key);
}
