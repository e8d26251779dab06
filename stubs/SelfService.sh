#!/bin/sh
# Stand-in for the Citrix client's SelfService.exe, not the client itself. Laid in the working folder
# under the client's path, it logs its arguments to selfservice.log and writes the desktop shortcut of
# each app listed in subscriptions.txt, a script that appends "<App> started" to apps.log when run.
echo "$*" >> selfservice.log
[ -f subscriptions.txt ] || exit 0
while read -r app; do
	[ -n "$app" ] || continue
	shortcut="C:\\Users\\$(id -un)\\Desktop\\$app.lnk"
	printf '#!/bin/sh\necho "%s started" >> apps.log\n' "$app" > "$shortcut"
	chmod +x "$shortcut"
done < subscriptions.txt
