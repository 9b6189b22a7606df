# Usage: python3 tools/Bundles/make_bundles.py 001_Client Linux  (rerun after the shipped data changes)
# Writes the asset bundles of the client's shipped data in the engine stand-in's bundle form (a zip of
# the asset files at their asset paths), the platform manifest bundle and RuntimeAssetBundlesInfo.json.
import hashlib, json, os, sys, zipfile
root = sys.argv[1]                      # 001_Client
platform = sys.argv[2]                  # Linux
out = os.path.join(root, 'Assets', 'StreamingAssets', 'AssetBundles', platform)
os.makedirs(out, exist_ok=True)
bundles = {'logic': ['Assets/LogicResources'], 'sound': ['Assets/_DATA/Prefabs/Sound'],
           'battle': ['Assets/_DATA/GUI/ingame', 'Assets/_DATA/GUI/debug', 'Assets/_DATA/GUI/controls/gui_minimap', 'Assets/_DATA/GUI/controls/gui_button_ability_minijoystick',
                      'Assets/_DATA/FX', 'Assets/_DATA/Decals', 'Assets/_DATA/Prefabs/Camera'],
           'gui': ['Assets/_DATA/GUI/windows', 'Assets/_DATA/GUI/controls/MsgboxInput', 'Assets/_DATA/GUI/icons', 'Assets/_DATA/GUI/RoleIcons', 'Assets/_DATA/SummonerPower', 'Assets/_DATA/UNITS', 'Assets/Prefabs']}
balls = [(n, ['logic', 'sound', 'battle', 'gui']) for n in ('START', 'MAIN', '_All_')]

def write_zip(path, entries):
    with zipfile.ZipFile(path, 'w', zipfile.ZIP_STORED) as z:
        for name, data in entries:
            info = zipfile.ZipInfo(name, date_time=(2000, 1, 1, 0, 0, 0))
            z.writestr(info, data)

mapping, sizes, hashes = [], [], {}
for bundle, dirs in bundles.items():
    entries = []
    for d in dirs:
        for base, _, files in sorted(os.walk(os.path.join(root, d))):
            for f in sorted(files):
                full = os.path.join(base, f)
                asset = os.path.relpath(full, root).replace(os.sep, '/')
                entries.append((asset, open(full, 'rb').read()))
    entries.sort()
    path = os.path.join(out, bundle)
    write_zip(path, entries)
    data = open(path, 'rb').read()
    hashes[bundle] = hashlib.md5(data).hexdigest()
    sizes.append({'Name': bundle, 'Size': len(data)})
    mapping += [{'assetPath': a, 'bundleName': bundle} for a, _ in entries]

manifest = ''.join('%s\t%s\t\n' % (b, hashes[b]) for b in sorted(bundles))
write_zip(os.path.join(out, platform), [('AssetBundleManifest', manifest.encode())])
info = {'Version': '1', 'BallsIndex': {'Balls': [{'Name': n, 'AssetBundles': b, 'Dependencies': []} for n, b in balls]},
        'Sizes': {'bundlesList': sizes}, 'Index': {'mapping': mapping}}
text = json.dumps(info, indent=1)
open(os.path.join(out, 'RuntimeAssetBundlesInfo.json'), 'w').write(text + '\n')
open(os.path.join(out, 'RuntimeAssetBundlesInfo.json.hash'), 'w').write(hashlib.md5((text + '\n').encode()).hexdigest())
