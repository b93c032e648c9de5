#!/usr/bin/python3
# Waits for the program's tray menu (over dbus, registered with ../shared/tray/sniwatch.py), prints
# its labels, then clicks the item labelled exactly "Çıkış". With --play it first opens "Ana Ekran" and
# clicks the player's ▶ (xdotool, at its place in the window) and waits for the afplay stand-in.
import os, subprocess, sys, time, dbus
bus = dbus.SessionBus()
for _ in range(240):
    try:
        w = bus.get_object('org.kde.StatusNotifierWatcher', '/StatusNotifierWatcher')
        name = str(w.Get('org.kde.StatusNotifierWatcher', 'RegisteredStatusNotifierItems', dbus_interface=dbus.PROPERTIES_IFACE)[-1])
        props = bus.get_object(name, '/StatusNotifierItem').GetAll('org.kde.StatusNotifierItem', dbus_interface=dbus.PROPERTIES_IFACE)
        menu = bus.get_object(name, str(props['Menu']))
        _, (_, _, items) = menu.GetLayout(0, 1, dbus.Array([], signature='s'), dbus_interface='com.canonical.dbusmenu')
        labels = [(int(i[0]), str(i[1].get('label', ''))) for i in items]
        if labels and labels[0][1] != 'Vakitler yükleniyor…':
            break
    except (dbus.DBusException, IndexError):
        pass
    time.sleep(0.5)
else:
    sys.exit('no tray menu')
print('\n'.join(label for _, label in labels), flush=True)
def click(label):
    item = next(i for i, l in labels if l == label)
    menu.Event(item, 'clicked', dbus.Int32(0), dbus.UInt32(int(time.time())), dbus_interface='com.canonical.dbusmenu')
if '--play' in sys.argv:
    click('🕌 Ana Ekran')
    window = subprocess.run(['xdotool', 'search', '--sync', '--name', '^Ezan Vakti$'], capture_output=True, text=True).stdout.split()[0]
    time.sleep(2)
    subprocess.run(['xdotool', 'mousemove', '--window', window, '105', '637', 'click', '1'], check=True)
    for _ in range(40):
        if subprocess.run(['pgrep', '-f', 'afplay ' + os.environ['HOME']], stdout=subprocess.DEVNULL).returncode == 0:
            break
        time.sleep(0.5)
    else:
        sys.exit('no music')
click('Çıkış')
