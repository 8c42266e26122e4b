// Tailwind v3 config for wwwroot/tailwind.css (npm run build).
// Colours are Material-3 roles whose RGB channels live in wwwroot/app.css
// (html[data-theme="light"|"dark"]), so one class serves both themes.
const role = (name) => `rgb(var(--${name}) / <alpha-value>)`;
const roles = [
  'background', 'surface',
  'surface-container-lowest', 'surface-container-low', 'surface-container',
  'surface-container-high', 'surface-container-highest',
  'on-surface', 'on-surface-variant', 'outline', 'outline-variant',
  'primary', 'on-primary', 'primary-container', 'on-primary-container',
  'secondary', 'on-secondary', 'secondary-container', 'on-secondary-container',
  'tertiary', 'on-tertiary', 'tertiary-container', 'on-tertiary-container',
  'error', 'on-error', 'error-container', 'on-error-container',
];

const sans = ['Inter', 'Segoe UI', 'system-ui', 'sans-serif'];
const mono = ['JetBrains Mono', 'Consolas', 'ui-monospace', 'monospace'];

module.exports = {
  // The components are compiled C# (markup in strings) plus a few .razor files.
  content: ['./src/**/*.{razor,cs}'],
  // Bootstrap's reboot is the base; Tailwind's preflight would undo Bootstrap's
  // buttons and headings, and its .container would fight Bootstrap's.
  corePlugins: { preflight: false, container: false },
  // Bootstrap's utilities (border, text-primary, p-3, shadow …) are !important;
  // the same class names must take Tailwind's values, so ours are !important too.
  important: true,
  theme: {
    extend: {
      colors: Object.fromEntries(roles.map((r) => [r, role(r)])),
      spacing: {
        xs: '4px',
        sm: '8px',
        base: '12px',
        md: '16px',
        lg: '24px',
        xl: '32px',
        gutter: '20px',
        'margin-mobile': '12px',
        'margin-desktop': '24px',
      },
      fontFamily: {
        'headline-lg': sans,
        'headline-md': sans,
        'headline-sm': sans,
        'body-md': sans,
        'body-sm': sans,
        'label-caps': sans,
        'data-lg': mono,
        'data-md': mono,
      },
      fontSize: {
        'headline-lg': ['22px', { lineHeight: '28px', fontWeight: '700' }],
        'headline-md': ['18px', { lineHeight: '24px', fontWeight: '600' }],
        'headline-sm': ['16px', { lineHeight: '22px', fontWeight: '600' }],
        'body-md': ['14px', { lineHeight: '20px' }],
        'body-sm': ['13px', { lineHeight: '18px' }],
        'label-caps': ['11px', { lineHeight: '14px', letterSpacing: '0.06em', fontWeight: '600' }],
        'data-lg': ['20px', { lineHeight: '26px', fontWeight: '600' }],
        'data-md': ['13px', { lineHeight: '18px' }],
      },
    },
  },
};
