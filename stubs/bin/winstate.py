# Shared by the python stand-ins in stubs/bin: the machine root (the parent of %SystemRoot%) and the JSON
# files of its state/ folder.
import json, os

ROOT = os.path.join(os.environ.get("SystemRoot", "/tmp").replace("\\", "/"), "..")

def path(name): return os.path.join(ROOT, "state", name)

def load(name, empty):
    try:
        with open(path(name)) as f: return json.load(f)
    except (OSError, ValueError): return empty

def save(name, value):
    os.makedirs(os.path.dirname(path(name)), exist_ok=True)
    with open(path(name), "w") as f: json.dump(value, f, indent=1)
