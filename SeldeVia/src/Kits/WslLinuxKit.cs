/*
 * Sets up Linux inside a WSL distribution: user accounts and package installs. Each value is
 * checked here with narrow patterns, then passed to WslKit's script runner as root as a positional
 * argument rather than as part of the script. AccountAsync works in order: it creates or updates
 * the user, sets the password through standard input, and, when asked, writes the default user
 * into /etc/wsl.conf and stops the distribution. PackagesAsync checks its options and hands them
 * to a shell script read from the presets folder.
 */
using System.Text.RegularExpressions;
using SeldeVia.Core;
using Microsoft.Win32;

// Управление Linux-разделом Windows через WSL.
namespace SeldeVia.Kits;

public static class WslLinuxKit
{
    /// <summary>
    /// Named package sets; the set chosen in PackagesAsync goes to the script as one
    /// space-separated argument.
    /// </summary>
    static readonly Dictionary<string, string> Packages = new()
    {
        ["base"] = "bash-completion ca-certificates curl wget git git-lfs gh openssh-client rsync unzip zip tar xz-utils zstd p7zip-full ripgrep fd-find fzf jq bat tree less file man-db procps htop tmux screen ncdu du-dust rclone make gcc g++ pkg-config build-essential python3 python3-pip python3-venv pipx neovim micro mc sudo",
        ["media"] = "ffmpeg mediainfo imagemagick exiftool sox",
        ["containers"] = "podman distrobox buildah skopeo",
        ["sync"] = "syncthing wireguard-tools rclone rsync"
    };
    /// <summary>
    /// A lowercase letter or '_' first, then up to 31 of lowercase letters, digits, '_' and '-', so
    /// 32 characters at most: "dev_1" passes and "Dev" fails.
    /// </summary>
    public static bool IsUsername(string username) =>
        Regex.IsMatch(username, "^[a-z_][a-z0-9_-]{0,31}$");

    /// <summary>
    /// Up to 128 characters starting with a letter or digit; '+', '.' and ':' let names such as
    /// "g++" pass.
    /// </summary>
    public static bool IsPackage(string name) =>
        Regex.IsMatch(name, "^[A-Za-z0-9][A-Za-z0-9+._:-]{0,127}$");

    public static async Task AccountAsync(WslKit.Distro distro, string username,
        string shell, bool administrator, bool defaultUser, string? password,
        CancellationToken cancel)
    {
        // Имя пользователя и оболочка передаются отдельными параметрами,
        // а пароль подаётся через стандартный ввод: они не попадают в команду.
        if (!IsUsername(username) || !Regex.IsMatch(shell, "^/(?:[A-Za-z0-9._-]+/)*[A-Za-z0-9._-]+$"))
            throw new ArgumentException(Lang.T("Проверь имя пользователя и путь к оболочке Linux."));
        // A line break would start another name:password line for chpasswd. A null password
        // passes, because a null result is not >= 0.
        if (password?.IndexOfAny(['\r','\n','\0']) >= 0) throw new ArgumentException(Lang.T("Пароль Linux должен занимать одну строку."));
        // $3 is "1" or "0" for administrator. With set -eu, an unexecutable shell path stops the
        // script, so the call throws. An existing user only gets its shell changed, and
        // administrator rights are only ever added.
        await WslKit.LinuxScriptAsync(distro, """
set -eu
username=$1
shell_path=$2
test -x "$shell_path"
if getent passwd "$username" >/dev/null; then
  usermod -s "$shell_path" "$username"
else
  useradd -m -s "$shell_path" "$username"
fi
if [ "$3" = 1 ]; then
  if getent group sudo >/dev/null; then
    usermod -aG sudo "$username"
  elif getent group wheel >/dev/null; then
    usermod -aG wheel "$username"
  else
    echo "This distribution has no sudo or wheel group." >&2
    exit 2
  fi
fi
""", cancel, "root", username, shell, administrator ? "1" : "0");
        // A null or empty password leaves the current one unchanged.
        if (!string.IsNullOrEmpty(password))
            await WslKit.LinuxInputAsync(distro, ["chpasswd"], username + ":" + password + "\n", cancel);
        if (!defaultUser) return;
        // The new wsl.conf is built in a temporary file in /etc and moved over the old one whole.
        // awk drops default= lines inside [user] sections, writes default=name after the first
        // [user] header, or appends a [user] section when there is none.
        await WslKit.LinuxScriptAsync(distro, """
set -eu
conf=/etc/wsl.conf
tmp=$(mktemp /etc/.briterel-wsl.XXXXXX)
trap 'rm -f -- "$tmp"' EXIT
if [ -f "$conf" ]; then
  cp -p -- "$conf" "$conf.bak.$(date +%Y%m%d-%H%M%S)-${tmp##*.}"
  awk -v user="$1" '
    /^[[:space:]]*\[[^]]+\]/ {
      in_user=(tolower($0) ~ /^[[:space:]]*\[user\][[:space:]]*([#;].*)?$/)
      print
      if (in_user && !found++) print "default=" user
      next
    }
    in_user && tolower($0) ~ /^[[:space:]]*default[[:space:]]*=/ { next }
    { print }
    END { if (!found) printf "\n[user]\ndefault=%s\n", user }
  ' "$conf" > "$tmp"
  chmod --reference="$conf" "$tmp"
  chown --reference="$conf" "$tmp"
else
  printf '[user]\ndefault=%s\n' "$1" > "$tmp"
  chmod 0644 "$tmp"
fi
mv -f -- "$tmp" "$conf"
""", cancel, "root", username);
        // Следующий вход в дистрибутив использует новое значение user/default.
        await WslKit.RunAsync(cancel, "--terminate", distro.Name);
    }
    public sealed record PackageOptions(
        string Upgrade = "none",
        bool IPv4 = false,
        int Retries = 3,
        int Timeout = 20,
        string? UbuntuMirror = null,
        bool Recommends = false);

    public static Task PackagesAsync(WslKit.Distro distro, string set, string extra,
        PackageOptions options, CancellationToken cancel)
    {
        // Retries must be 0 to 20 and Timeout 1 to 300.
        if (options.Upgrade is not "none" and not "upgrade" and not "full-upgrade"
            || options.Retries is < 0 or > 20 || options.Timeout is < 1 or > 300)
            throw new ArgumentException(Lang.T("Проверь режим обновления, число повторов и тайм-аут."));
        // An empty set installs only the extra names; an unknown key throws.
        string managed = set.Length == 0 ? "" : Packages.TryGetValue(set, out string? found) ? found
            : throw new ArgumentException(Lang.T("Набор пакетов не найден."), nameof(set));
        // "jq, tree;htop" gives three names; null counts as empty.
        string[] names = (extra ?? "").Split([' ', '\t', '\r', '\n', ',', ';'],
            StringSplitOptions.RemoveEmptyEntries);
        if (names.Any(name => !IsPackage(name)))
            throw new ArgumentException(Lang.T("Проверь имена пакетов Linux."));
        string mirror = options.UbuntuMirror?.Trim().TrimEnd('/') ?? "";
        if (mirror.Length > 0 && (!Uri.TryCreate(mirror, UriKind.Absolute, out Uri? uri)
            || uri.Scheme is not ("http" or "https") || uri.UserInfo.Length > 0
            || uri.Query.Length > 0 || uri.Fragment.Length > 0
            || !Regex.IsMatch(mirror, "^https?://[A-Za-z0-9.:/_-]+$")))
            throw new ArgumentException(Lang.T("Укажи адрес зеркала APT без логина и параметров."));
        // The argument order must match the script's $1 to $8. The invariant culture keeps the
        // numbers as plain digits.
        return WslKit.LinuxScriptAsync(distro, File.ReadAllText(Path.Combine(Paths.Presets,
            "WSL", "briterel-packages.sh")), cancel, "root",
            options.Upgrade,
            options.IPv4 ? "1" : "0",
            options.Retries.ToString(System.Globalization.CultureInfo.InvariantCulture),
            options.Timeout.ToString(System.Globalization.CultureInfo.InvariantCulture),
            mirror,
            options.Recommends ? "1" : "0",
            managed, string.Join(' ', names));
    }
}
