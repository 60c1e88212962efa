#!/usr/bin/env bash
# Starts Debian's Redmine (apt packages redmine and redmine-sqlite, its default instance) on 127.0.0.1
# for the Redmine tests, unless it already answers there. Made with `rails runner` first: the REST API
# on, a user "mde" with an API key, a project "mde-test" with every tracker and the user as its first
# role (Manager in the default data the package loads). Prints REDMINE_URL=... and REDMINE_API_KEY=...
# Run it as root: the instance's database and files belong to root and www-data.
# Port: $REDMINE_PORT, else 3010. The server's log: /var/log/redmine/default/server.log.
set -euo pipefail
port=${REDMINE_PORT:-3010}
cd /usr/share/redmine
export RAILS_ENV=production

key=$(bin/rails runner '
Setting.rest_api_enabled = "1"
Setting.notified_events = []
user = User.find_by_login("mde") || User.new(firstname: "Mde", lastname: "Tester", mail: "mde@example.org", mail_notification: "none").tap do |u|
  u.login = "mde"
  u.password = u.password_confirmation = "mde-tester-secret"
  u.save!
end
project = Project.find_by_identifier("mde-test") ||
  Project.create!(name: "MDE test", identifier: "mde-test", tracker_ids: Tracker.pluck(:id), enabled_module_names: %w[issue_tracking])
Member.create!(project: project, principal: user, role_ids: [Role.givable.sorted.first.id]) unless project.users.include?(user)
puts user.api_key
' | tail -n 1)

answers() { (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; }
if ! answers; then
  bin/rails server -d -b 127.0.0.1 -p "$port" -P "/run/redmine-mde-$port.pid" >> /var/log/redmine/default/server.log 2>&1
  for _ in $(seq 120); do answers && break; sleep 1; done
  answers || { echo "Redmine did not start on port $port (see /var/log/redmine/default/server.log)" >&2; exit 1; }
fi
echo "REDMINE_URL=http://127.0.0.1:$port"
echo "REDMINE_API_KEY=$key"
