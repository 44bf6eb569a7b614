namespace SeldeVia.Core;

/// Последняя версия пакета: номер, адрес загрузки и, если известна, сумма SHA-256.
public sealed record Latest(string Version, string Url = "", string Sha256 = "");
