"""Перенос памяти, настроек и сессий агентов AI: движок страницы «Память и сессии».

Запрос - JSON на стандартном вводе (AiTransferKit.RunAsync), ответ - одна строка
«::transfer::{"result": ...}» или «::transfer::{"error": "..."}» на стандартном выводе.
Команды: inventory (профили этой машины), inspect (копия: ZIP или папка), export, import, rollback.
Копия - ZIP (или папка того же вида) с описью manifest.json и файлами в files/<приложение>/<путь в профиле>.
Только стандартная библиотека Python.
"""
import hashlib
import json
import os
import re
import shutil
import subprocess
import sys
import time
import zipfile
from collections import Counter
from pathlib import Path

PREFIX = "::transfer::"
FORMAT = 3
HOME = Path.home()
APPDATA = Path(os.environ.get("APPDATA") or HOME / ".config")

# Папка профиля, сессии (активные, архив) и категории данных профиля каждого приложения. Файлы входа
# (.credentials.json, auth.json) не входят ни в одну категорию и не переносятся.
APPS = {
    "claude": (HOME / ".claude", ["projects/*/*.jsonl"], [], {
        "memory": ["projects/*/memory/**/*"], "settings": ["settings.json"],
        "instructions": ["CLAUDE.md", "commands/**/*", "agents/**/*", "output-styles/**/*"],
        "skills": ["skills/**/*"], "plugins": ["plugins/**/*"], "automations": ["hooks/**/*"],
        "extras": ["todos/**/*", "plans/**/*"], "cache": ["shell-snapshots/**/*", "statsig/**/*"]}),
    "claude_desktop": (APPDATA / "Claude", [], [], {
        "settings": ["claude_desktop_config.json", "config.json"], "extras": ["Local Storage/**/*"],
        "cache": ["Cache/**/*", "Code Cache/**/*"]}),
    "codex": (Path(os.environ.get("CODEX_HOME") or HOME / ".codex"), ["sessions/**/*.jsonl"], ["archived_sessions/*.jsonl"], {
        "memory": ["memories/**/*"], "settings": ["config.toml"], "instructions": ["AGENTS.md", "prompts/**/*"],
        "skills": ["skills/**/*"], "extras": ["history.jsonl"], "cache": ["log/**/*"]}),
    "grok": (HOME / ".grok", ["sessions/**/*.jsonl"], [], {
        "settings": ["user-settings.json", "settings.json"], "instructions": ["GROK.md"], "skills": ["skills/**/*"],
        "cache": ["cache/**/*"]}),
    "chatgpt": (APPDATA / "ChatGPT", [], [], {
        "settings": ["config.json"], "extras": ["Local Storage/**/*"], "cache": ["Cache/**/*"]}),
}
OFF_BY_DEFAULT = {"extras", "cache"}
# Поля сессии, которых может не быть в описи копии старого формата.
CHAT_DEFAULTS = {"title": "", "cwd": "", "version": "", "updated": 0, "archived": False, "size": 0, "files": []}
# Сессии этих CLI могут не открыться в более старой версии, чем та, что их записала.
VERSIONED = {"codex", "grok"}


class Fail(Exception):
    pass


def sha(data):
    return hashlib.sha256(data).hexdigest()


def rel_files(root, patterns):
    found = {p.relative_to(root).as_posix() for pattern in patterns for p in root.glob(pattern) if p.is_file()}
    return sorted(found)


def size(root, files):
    return sum((root / f).stat().st_size for f in files)


def user_text(body):
    message = body.get("message") if isinstance(body.get("message"), dict) else body
    if message.get("role") != "user":
        return ""
    content = message.get("content")
    texts = [content] if isinstance(content, str) else [c.get("text") for c in content or [] if isinstance(c, dict)]
    # Служебные вставки CLI (<environment_context> и т. п.) названием не считаются.
    return next((t for t in texts if isinstance(t, str) and t.strip() and not t.lstrip().startswith("<")), "")


def describe(path):
    """Название, рабочая папка и версия CLI из первых записей сессии; None - файл не читается."""
    title = cwd = version = ""
    records = 0
    with open(path, encoding="utf-8", errors="replace") as stream:
        for number, line in enumerate(stream):
            if number >= 200 or (title and cwd and version):
                break
            try:
                record = json.loads(line)
            except ValueError:
                continue
            if not isinstance(record, dict):
                continue
            records += 1
            body = record["payload"] if isinstance(record.get("payload"), dict) else record
            cwd = cwd or str(body.get("cwd") or "")
            version = version or str(body.get("cli_version") or body.get("version") or "")
            title = title or str(record.get("summary") or record.get("title") or "") or user_text(body)
    if records == 0:
        return None
    return (title.strip().splitlines() or [""])[0][:160], cwd, version


def local():
    """Опись профилей этой машины, с файлами каждой сессии и категории."""
    chats, categories, sources, warnings = [], [], [], 0
    for app, (root, active, archived, kinds) in APPS.items():
        if not root.is_dir():
            sources.append({"app": app, "state": "missing", "chats": 0})
            continue
        problems = 0
        count = 0
        for flag, patterns in ((False, active), (True, archived)):
            for rel in rel_files(root, patterns):
                files = [rel]
                # У Claude Code рядом с сессией может лежать папка с тем же именем (подагенты, вложения).
                beside = (root / rel).with_suffix("")
                if beside.is_dir():
                    files += rel_files(root, [beside.relative_to(root).as_posix() + "/**/*"])
                try:
                    info = describe(root / rel)
                    total = size(root, files)
                except OSError:
                    info = None
                if info is None:
                    problems += 1
                    continue
                count += 1
                chats.append({"key": f"{app}:{rel}", "app": app, "title": info[0], "cwd": info[1], "version": info[2],
                              "updated": (root / rel).stat().st_mtime, "archived": flag, "complete": True,
                              "restore": "native", "size": total, "files": files})
        for name, patterns in kinds.items():
            files = rel_files(root, patterns)
            if files:
                categories.append({"key": f"{app}:{name}", "app": app, "category": name, "size": size(root, files),
                                   "default": name not in OFF_BY_DEFAULT, "files": files})
        warnings += problems
        sources.append({"app": app, "state": "partial" if problems else "found", "chats": count})
    return {"chats": chats, "categories": categories, "sources": sources, "warnings": warnings}


class Copy:
    """Копия переноса: ZIP или папка с manifest.json и files/."""

    def __init__(self, path):
        self.path = Path(path)
        if self.path.is_dir():
            self.names = {p.relative_to(self.path).as_posix() for p in self.path.rglob("*") if p.is_file()}
            self.read = lambda name: (self.path / name).read_bytes()
        elif zipfile.is_zipfile(self.path):
            archive = zipfile.ZipFile(self.path)
            self.names = set(archive.namelist())
            self.read = archive.read
        else:
            raise Fail(f"Это не ZIP и не папка копии: {path}")
        if "manifest.json" not in self.names:
            raise Fail("В копии нет описи manifest.json.")
        self.manifest = json.loads(self.read("manifest.json"))
        if self.manifest.get("format") not in (1, 2, 3):
            raise Fail(f"Формат описи {self.manifest.get('format')} не поддержан.")

    def has(self, app, files):
        return all(f"files/{app}/{f}" in self.names for f in files)

    def inspect(self):
        chats, sources, warnings = [], {}, 0
        for entry in self.manifest.get("chats", []):
            entry = {**CHAT_DEFAULTS, **entry}
            app = entry["app"]
            complete = app in APPS and self.has(app, entry["files"])
            warnings += not complete
            chats.append(dict(entry, complete=complete, restore="native" if app in APPS and APPS[app][1] else "archive"))
            source = sources.setdefault(app, {"app": app, "state": "found" if app in APPS else "unsupported", "chats": 0})
            source["chats"] += 1
            if not complete and app in APPS:
                source["state"] = "partial"
        categories = []
        for entry in self.manifest.get("categories", []):
            sources.setdefault(entry["app"], {"app": entry["app"], "state": "found" if entry["app"] in APPS else "unsupported", "chats": 0})
            if entry["app"] in APPS and self.has(entry["app"], entry.get("files", [])):
                categories.append(entry)
            else:
                warnings += 1
        return {"chats": chats, "categories": categories, "sources": list(sources.values()), "warnings": warnings}


def pick(listed, keys):
    keys = set(keys or [])
    return [entry for entry in listed if entry["key"] in keys]


def export(request):
    inventory = local()
    chats = pick(inventory["chats"], request.get("chats"))
    categories = pick(inventory["categories"], request.get("categories"))
    files = sorted({(e["app"], f) for e in chats + categories for f in e["files"]})
    total = sum((APPS[app][0] / f).stat().st_size for app, f in files)
    if request.get("preview"):
        return {"chats": len(chats), "files": len(files), "bytes": total}
    target = Path(request["path"])
    target.parent.mkdir(parents=True, exist_ok=True)
    manifest = {"format": FORMAT, "created": time.time(), "chats": chats, "categories": categories}
    partial = target.with_name(target.name + ".part")
    with zipfile.ZipFile(partial, "w", zipfile.ZIP_DEFLATED) as archive:
        archive.writestr("manifest.json", json.dumps(manifest, ensure_ascii=False, indent=1))
        for app, f in files:
            archive.write(APPS[app][0] / f, f"files/{app}/{f}")
    os.replace(partial, target)
    return {"chats": len(chats), "files": len(files), "bytes": target.stat().st_size}


# ---------------- замена путей ----------------

def pairs(mapping):
    return [(old.rstrip("\\/"), new.rstrip("\\/")) for old, new in (mapping or {}).items()]


def variants(old, new):
    """Путь как есть, в записи JSON (двойные \\) и с прямыми косыми."""
    found = [(old, new), (old.replace("\\", "\\\\"), new.replace("\\", "\\\\")), (old.replace("\\", "/"), new.replace("\\", "/"))]
    return list(dict.fromkeys(found))


def map_text(text, mapping):
    for old, new in mapping:
        for before, after in variants(old, new):
            # Путь заменяется целиком или как начало более длинного пути, но не «C:\Old» внутри «C:\Older».
            text = re.sub(re.escape(before) + r"(?=$|[\\/\"'\s,;)\]}])", lambda _: after, text, flags=re.IGNORECASE)
    return text


def encode(path):
    """Имя папки проекта у Claude Code: каждый знак, кроме букв и цифр, становится «-»."""
    return re.sub(r"[^A-Za-z0-9]", "-", path)


def map_rel(app, rel, mapping):
    parts = rel.split("/")
    if ".." in parts or rel.startswith("/") or ":" in parts[0]:
        raise Fail(f"Недопустимый путь в копии: {rel}")
    if app == "claude" and len(parts) > 2 and parts[0] == "projects":
        for old, new in mapping:
            prefix = encode(old)
            if parts[1].lower() == prefix.lower() or parts[1].lower().startswith(prefix.lower() + "-"):
                parts[1] = encode(new) + parts[1][len(prefix):]
                break
    return "/".join(parts)


# ---------------- импорт и откат ----------------

VERSIONS = {}


def version_of(app):
    """Версия CLI на этой машине (app --version); пусто - CLI не найден."""
    if app not in VERSIONS:
        exe = shutil.which(app)
        out = ""
        if exe:
            try:
                out = subprocess.run([exe, "--version"], capture_output=True, text=True, timeout=30).stdout
            except (OSError, subprocess.SubprocessError):
                out = ""
        match = re.search(r"\d+(?:\.\d+)+", out)
        VERSIONS[app] = match.group(0) if match else ""
    return VERSIONS[app]


def newer(version, installed):
    number = lambda text: tuple(int(x) for x in re.findall(r"\d+", text))
    return bool(version and installed) and number(version) > number(installed)


def merge(current, incoming):
    """Индекс Markdown-памяти: строки этой машины, затем новые строки копии."""
    lines = current.decode("utf-8", "replace").splitlines()
    known = {line.strip() for line in lines if line.strip()}
    added = [line for line in incoming.decode("utf-8", "replace").splitlines() if line.strip() and line.strip() not in known]
    return "\n".join(lines + added).encode("utf-8") + b"\n"


def plan(request):
    copy = Copy(request["path"])
    mapping = pairs(request.get("mapping"))
    found = copy.inspect()
    chats = [e for e in pick(found["chats"], request.get("chats")) if e["complete"]]
    categories = pick(found["categories"], request.get("categories"))
    foreign = []
    steps = {}
    for entry in chats + categories:
        app = entry["app"]
        cwd = entry.get("cwd", "")
        if cwd and map_text(cwd, mapping) == cwd and not os.path.isdir(cwd):
            foreign.append(cwd)
        too_new = (app in VERSIONED and "cwd" in entry and not request.get("allow_newer")
                   and newer(entry.get("version", ""), version_of(app)))
        for rel in entry.get("files", []):
            target = APPS[app][0] / map_rel(app, rel, mapping)
            if str(target) in steps:
                continue
            data = copy.read(f"files/{app}/{rel}")
            if mapping and rel.endswith((".jsonl", ".json", ".md", ".toml", ".txt")):
                data = map_text(data.decode("utf-8", "replace"), mapping).encode("utf-8")
            current = target.read_bytes() if target.is_file() else None
            if current is not None and request.get("merge_memory") and target.name == "MEMORY.md":
                data = merge(current, data)
            if too_new:
                action, why = "CONFLICT", "сессия записана более новой версией CLI"
            elif current is None:
                action, why = "ADD", ""
            elif current == data:
                action, why = "SAME", ""
            elif request.get("merge_memory") and target.name == "MEMORY.md":
                action, why = "MERGE", ""
            elif request.get("overwrite"):
                action, why = "REPLACE", ""
            else:
                action, why = "CONFLICT", "файл на этой машине отличается"
            steps[str(target)] = (action, target, data, current, why)
    token = sha(json.dumps([[a, k, sha(d), sha(c or b"")] for k, (a, _, d, c, _) in steps.items()] + sorted(foreign)).encode())
    return copy, steps, sorted(set(foreign)), token


def counts(actions):
    return dict(Counter(actions))


def import_(request):
    copy, steps, foreign, token = plan(request)
    folder = Path(request["state"]) / str(request["id"])
    folder.mkdir(parents=True, exist_ok=True)
    summary = counts(a for a, *_ in steps.values())
    if request.get("preview"):
        lines = [f"План импорта: {copy.path}", time.strftime("Проверен: %Y-%m-%d %H:%M:%S"), ""]
        lines += [f"{a:<9}{t}" + (f"  ({why})" if why else "") for a, t, _, _, why in steps.values()]
        if foreign:
            lines += ["", "Сохранённые пути без замены (укажи замену или разреши их):"] + [f"  {p}" for p in foreign]
        report = folder / "plan.txt"
        report.write_text("\n".join(lines) + "\n", encoding="utf-8-sig")
        return {"plan": str(report), "plan_token": token, "counts": summary, "foreign": len(foreign)}
    if request.get("plan_token") != token:
        raise Fail("Копия или файлы на этой машине изменились после проверки плана: проверь план снова.")
    if foreign and not request.get("allow_saved_paths"):
        raise Fail("В копии есть сохранённые пути без замены: укажи замены или разреши сохранённые пути.")
    journal = folder / "journal.json"
    entries = []
    try:
        for action, target, data, current, _ in steps.values():
            if action not in ("ADD", "REPLACE", "MERGE"):
                continue
            backup = None
            if current is not None:
                backup = folder / "backup" / str(len(entries))
                backup.parent.mkdir(parents=True, exist_ok=True)
                shutil.copy2(target, backup)
            target.parent.mkdir(parents=True, exist_ok=True)
            target.write_bytes(data)
            entries.append({"action": action, "target": str(target), "backup": str(backup) if backup else None, "sha256": sha(data)})
    finally:
        journal.write_text(json.dumps({"id": str(request["id"]), "copy": str(copy.path), "created": time.time(),
                                       "entries": entries}, ensure_ascii=False, indent=1), encoding="utf-8")
    return {"counts": summary, "journal": str(journal)}


def rollback(request):
    path = Path(request["path"])
    journal = json.loads(path.read_text(encoding="utf-8"))
    if journal.get("rolled_back"):
        raise Fail("Этот импорт уже откачен.")
    steps = []
    for entry in reversed(journal["entries"]):
        target = Path(entry["target"])
        # Откатывается только файл, который остался таким, каким его записал импорт.
        if not target.is_file() or sha(target.read_bytes()) != entry["sha256"]:
            steps.append(("CONFLICT", entry))
        else:
            steps.append(("RESTORE" if entry["backup"] else "REMOVE", entry))
    summary = counts(a for a, _ in steps)
    if request.get("preview"):
        return {"counts": summary}
    if "CONFLICT" in summary:
        raise Fail("Файлы изменились после импорта: откат отменён.")
    for action, entry in steps:
        if action == "RESTORE":
            shutil.copy2(entry["backup"], entry["target"])
        else:
            os.remove(entry["target"])
    journal["rolled_back"] = time.time()
    path.write_text(json.dumps(journal, ensure_ascii=False, indent=1), encoding="utf-8")
    return {"counts": summary}


def strip(found):
    """Списки файлов остаются в описи копии, странице они не нужны."""
    for entry in found["chats"] + found["categories"]:
        entry.pop("files", None)
    return found


COMMANDS = {
    "inventory": lambda request: strip(local()),
    "inspect": lambda request: strip(Copy(request["path"]).inspect()),
    "export": export,
    "import": import_,
    "rollback": rollback,
}


def main():
    try:
        request = json.loads(sys.stdin.read())
        command = COMMANDS.get(request.get("command"))
        if command is None:
            raise Fail(f"Неизвестная команда: {request.get('command')}")
        answer = {"result": command(request)}
    except Fail as error:
        answer = {"error": str(error)}
    except Exception as error:
        answer = {"error": f"{type(error).__name__}: {error}"}
    print(PREFIX + json.dumps(answer, ensure_ascii=False), flush=True)


if __name__ == "__main__":
    main()
